using System;
using System.ServiceModel;

namespace GatewayAPI
{
    /// <summary>
    /// Callbacks!
    /// 
    /// This class is used to notify the client when a incomming message or
    /// a incomming call occurs
    /// </summary>
    public class GatewayClientCallbackAPI : IServerCallbacks
    {

        /// <summary>
        /// Event will notify new client side when a new message occurs.
        /// </summary>
        public event GatewayMessageHandler NewMessage;
        /// <summary>
        /// Event will notify new client side when a new call occurs.
        /// </summary>
        public event GatewayCallHandler NewCall;

        /// <summary>
        /// Will be invoked everytime a new callback of message
        /// is received.
        /// Will be sent to the client over the socket via async
        /// callback method invoke.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="phone"></param>
        /// <param name="time"></param>
        public void IncommingMessage(string message, string phone, DateTime time)
        {
            // WCF calls this when the server sends a one-way message notification. With no
            // subscriber attached, the notification is dropped without any error.
            if (NewMessage != null)
                this.NewMessage(message, phone, time);
        }

        /// <summary>
        /// Will be invoked everytime a new callback of new call
        /// is received.
        /// Will be sent to the client over the socket via async
        /// callback method invoke.
        /// </summary>
        /// <param name="phone"></param>
        /// <param name="time"></param>
        public void IncommingCall(string phone, DateTime time)
        {
            // Same as IncommingMessage: with no subscriber attached, the call notification is
            // dropped.
            if (NewCall != null)
                this.NewCall(phone, time);
        }
    }
}
