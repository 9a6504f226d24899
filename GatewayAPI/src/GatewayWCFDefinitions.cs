using System;
using System.Linq;
using System.ServiceModel;

namespace GatewayAPI
{
    /// <summary>
    /// Server Callback interface
    /// </summary>
    public interface IServerCallbacks
    {
        /// <summary>
        /// Will notify the client when a new message from the server occurs
        /// </summary>
        /// <param name="message"></param>
        /// <param name="phone"></param>
        /// <param name="incommingTime"></param>
        [OperationContract(IsOneWay = true)]
        void IncommingMessage(string message, string phone, DateTime incommingTime);
        /// <summary>
        /// Will notify the client when a new call from the server occurs
        /// </summary>
        /// <param name="phone"></param>
        /// <param name="incommingTime"></param>
        [OperationContract(IsOneWay = true)]
        void IncommingCall(string phone, DateTime incommingTime);
    }


    /// <summary>
    /// Server interface.
    /// Its OperationContract allow methods to be done from client to server.
    /// </summary>
    [ServiceContract(Namespace = "rf.services", SessionMode = SessionMode.Required, CallbackContract = typeof(IServerCallbacks))]
    public interface IServerMethods
    {

        /// <summary>
        /// Will notify the server that a client is alive.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        bool IsServerAlive();
        /// <summary>
        /// Subscribe a client for callbacks.
        /// </summary>
        /// <param name="clientGuid"></param>
        [OperationContract(IsOneWay = true)]
        void SubscribeCallback(Guid clientGuid);
        /// <summary>
        /// Unsubscribe a client from callbacks.
        /// </summary>
        /// <param name="clientGuid"></param>
        [OperationContract(IsOneWay = true)]
        void UnsubscribeCallback(Guid clientGuid);
        /// <summary>
        /// Method will notify the server object to perform a self test
        /// on the gateway connection.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        bool Test();
        /// <summary>
        /// Return gateway information if the gateway it's present and online.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        string[] GetGatewayInformation();
        /// <summary>
        /// Return gateway signal status information if the gateway it's present and online.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        int GetSignalStatus();
        /// <summary>
        /// Sent a SMS message via gateway.
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <param name="smsMessage"></param>
        /// <param name="approve"></param>
        /// <returns></returns>
        [OperationContract]
        bool SendSMS(string phoneNumber, string smsMessage, bool approve);
        /// <summary>
        /// Ring a phone number via gateway.
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <param name="approve"></param>
        /// <returns></returns>
        [OperationContract]
        bool RingThePhone(string phoneNumber, bool approve);
    }

}
