using System;

namespace GatewayAPI
{
    /// <summary>
    /// Data event for call notification
    /// </summary>
    /// <param name="phone"></param>
    /// <param name="incommingTime"></param>
    public delegate void GatewayCallHandler(string phone, DateTime incommingTime);
    /// <summary>
    /// Data event for message notification
    /// </summary>
    /// <param name="message"></param>
    /// <param name="phone"></param>
    /// <param name="incommingTime"></param>
    public delegate void GatewayMessageHandler(string message, string phone, DateTime incommingTime);
    /// <summary>
    /// Data event server online status
    /// </summary>
    /// <param name="online"></param>
    public delegate void GatewayServerStatusHandler(bool online);
    /// <summary>
    /// Data event server clients connect notification.
    /// </summary>
    /// <param name="onlineClientCount"></param>
    public delegate void GatewayServerOnlineHandler(int onlineClientCount);
}
