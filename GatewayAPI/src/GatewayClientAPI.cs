using System;
using System.Linq;
using System.ServiceModel;

namespace GatewayAPI
{
    /// <summary>
    /// The client side class, this need to be instanced
    /// to use the gateway server side and connect to it via client-server
    /// comminucation.
    /// Via methods can be entered, closed and managed the connection state,
    /// aswell as sending SMS messages and check signal and gateway information.
    /// </summary>
    public class GatewayClientAPI : IDisposable
    {
        private string ipAddress = "localhost";
        private string port = "9080";
        private DuplexChannelFactory<IServerMethods> cf;
        private IServerMethods server;
        private GatewayClientCallbackAPI callback;
        private Guid clientGuid;
        private bool isConnected = false;

        /// <summary>
        /// Event will notify new client side when a new message occurs.
        /// </summary>
        public event GatewayMessageHandler NewMessage;
        /// <summary>
        /// Event will notify new client side when a new call occurs.
        /// </summary>
        public event GatewayCallHandler NewCall;

        /// <summary>
        /// This will set wheter the client is connected or not
        /// </summary>
        public bool IsConnected
        {
            get { return this.isConnected; }
        }

        /// <summary>
        /// Will create a new client gateway API and will connect to the 
        /// gateway server.
        /// </summary>
        public GatewayClientAPI()
        {
            Open();
        }

        /// <summary>
        /// Will create a new client gateway API with its own unique id(useful for debugging purpouses)
        /// and will connect to the gateway server.
        /// </summary>
        /// <param name="clientGuid"></param>
        public GatewayClientAPI(Guid clientGuid)
        {
            this.clientGuid = clientGuid;
            Open();
        }

        /// <summary>
        /// Will create a new client gateway API and will connect to the
        /// given gateway server by the ip address and port.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        public GatewayClientAPI(string ipAddress, string port)
        {
            this.ipAddress = ipAddress;
            this.port = port;
            Open();
        }

        /// <summary>
        ///  Will create a new client gateway API with a unique guid and will connect to the
        /// given gateway server by the ip address and port.
        /// </summary>
        /// <param name="clientGuid"></param>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        public GatewayClientAPI(Guid clientGuid, string ipAddress, string port)
        {
            this.clientGuid = clientGuid;
            this.ipAddress = ipAddress;
            this.port = port;
            Open();
        }

        ~GatewayClientAPI()
        {
            Close();
        }

        /// <summary>
        /// This implement IDispose for the instance.
        /// Will close and dispose the instance.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Will open the server connection for this instance.
        /// </summary>
        public void Open()
        {
            // An open connection is closed first, so that a second Open does not leave it behind.
            Close();
            callback = new GatewayClientCallbackAPI();
            callback.NewCall += new GatewayCallHandler(callback_NewCall);
            callback.NewMessage += new GatewayMessageHandler(callback_NewMessage);
            // The id is generated only once, so a later Open on the same instance reuses it. The
            // server then keeps the same key for this client, and Subscribe/Unsubscribe pairs
            // match.
            if (clientGuid == Guid.Empty)
                clientGuid = Guid.NewGuid();
            cf = new DuplexChannelFactory<IServerMethods>(callback,
                        new NetTcpBinding(), new EndpointAddress("net.tcp://" + this.ipAddress + ":" + this.port + "/GatewayCommunication"));
            if (cf.Endpoint != null)
            {
                // Subscribing registers this client's callback channel on the server. Incoming
                // messages and calls are pushed only to subscribed clients.
                server = cf.CreateChannel();
                server.SubscribeCallback(clientGuid);
                // IsConnected becomes true once the one-way subscribe has been sent, not when the
                // server confirms it.
                isConnected = true;
            }
        }

        /// <summary>
        /// Will close the server connection for this instance.
        /// </summary>
        public void Close()
        {
            // Setting cf to null below makes a second Close do nothing. This lets Dispose and the
            // finalizer both call Close without repeating the unsubscribe.
            if (cf != null)
            {
                isConnected = false;
                // Unsubscribe goes out over the channel, so it has to come before the factory is
                // aborted and closed. This keeps the server's online client count in step. A channel
                // that never opened or has failed cannot send it, and the factory is closed anyway.
                try { server.UnsubscribeCallback(clientGuid); }
                catch (Exception) { }
                // Mono's Abort can throw on a connection that the server has dropped.
                try { cf.Abort(); cf.Close(); }
                catch (Exception) { }
                this.cf = null;
            }
        }

        /// <summary>
        /// Will see if the gateway server has the gateway device connected and if the
        /// connection can be established.
        /// </summary>
        /// <returns>TRUE IF THE TEST CAN BE ESTABLISHED.</returns>
        public bool Test()
        {
            // The IsServerAlive round trip is outside the try, so a failure of that call is not
            // turned into false here. Only a failure of the Test call itself is.
            if (this.server.IsServerAlive())
                try
                {
                    return this.server.Test();
                }
                catch (Exception)
                {
                }
            return false;
        }

        /// <summary>
        /// Returns the gateway information if the gateway is connected.
        /// </summary>
        /// <returns></returns>
        public string[] GetGatewayInformation()
        {
            // Returns null both when the server reports it is not alive and when the remote call
            // throws. Callers cannot tell these two cases apart.
            if (this.server.IsServerAlive())
                try
                {
                    return this.server.GetGatewayInformation();
                }
                catch (Exception)
                {
                }
            return null;
        }

        /// <summary>
        /// Returns the gateway signal status if the gateway is connected.
        /// </summary>
        /// <returns></returns>
        public int GetSignalStatus()
        {
            // Returns 0 when the server is not alive or the call fails, the same value the server
            // returns for a device that is offline.
            if (this.server.IsServerAlive())
                try
                {
                    return this.server.GetSignalStatus();
                }
                catch (Exception)
                {
                }
            return 0;
        }

        /// <summary>
        /// Will sent the sms message to the phone using the gateway device without the approval
        /// of the user if its a new phone number that never has received any SMS from us.
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <param name="smsMessage"></param>
        public bool SendSMS(string phoneNumber, string smsMessage)
        {
            // This overload always passes approve = false to the server.
            if (this.server.IsServerAlive())
                try
                {
                    return this.server.SendSMS(phoneNumber, smsMessage, false);
                }
                catch (Exception)
                {
                }
            return false;
        }

        /// <summary>
        /// Will sent the sms message to the phone using the gateway device and
        /// ask for the users approval to ok the send.
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <param name="smsMessage"></param>
        /// <param name="approve"></param>
        public bool SendSMS(string phoneNumber, string smsMessage, bool approve)
        {
            if (this.server.IsServerAlive())
                try
                {
                    return this.server.SendSMS(phoneNumber, smsMessage, approve);
                }
                catch (Exception)
                {
                }
            return false;
        }

        /// <summary>
        /// Will ring the phone with the gateway device without the approval
        /// of the user if its a new phone number that never has received any call from us.
        /// </summary>
        /// <param name="phoneNumber"></param>
        public bool RingThePhone(string phoneNumber)
        {
            // This overload always passes approve = false to the server.
            if (this.server.IsServerAlive())
                try
                {
                    return this.server.RingThePhone(phoneNumber, false);
                }
                catch (Exception)
                {
                }
            return false;
        }

        /// <summary>
        /// Will ring the phone with the gateway device and
        /// ask for the users approval to ok the send.
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <param name="approve"></param>
        public bool RingThePhone(string phoneNumber, bool approve)
        {
            if (this.server.IsServerAlive())
                try
                {
                    return this.server.RingThePhone(phoneNumber, approve);
                }
                catch (Exception)
                {
                }
            return false;
        }

        /// <summary>
        /// Will establish a temporary connection to the given
        /// server and send the sms message safely, closeing the connection after
        /// the send.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <param name="phoneNumber"></param>
        /// <param name="smsMessage"></param>
        /// <returns></returns>
        public static bool SendSMS(string ipAddress, string port, string phoneNumber, string smsMessage)
        {
            // The using block disposes the temporary client, which unsubscribes and closes the
            // channel, even when the send returns false. Connection happens in the constructor, so
            // a failure to connect surfaces as an exception from here.
            using (GatewayClientAPI client = new GatewayClientAPI(ipAddress, port))
                if (client.SendSMS(phoneNumber, smsMessage))
                    return true;
            return false;
        }

        /// <summary>
        /// Will establish a temporary connection to the given
        /// server and send the sms message safely, closeing the connection after
        /// the send.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <param name="phoneNumber"></param>
        /// <param name="smsMessage"></param>
        /// <param name="approve"></param>
        /// <returns></returns>
        public static bool SendSMS(string ipAddress, string port, string phoneNumber, string smsMessage, bool approve)
        {
            using (GatewayClientAPI client = new GatewayClientAPI(ipAddress, port))
                if (client.SendSMS(phoneNumber, smsMessage, approve))
                    return true;
            return false;
        }

        /// <summary>
        /// Will establish a temporary connection to the given
        /// server and ring the phone number provided via phone, then closeing the connection after
        /// the send.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <param name="phoneNumber"></param>
        /// <returns></returns>
        public static bool RingThePhone(string ipAddress, string port, string phoneNumber)
        {
            // The using block disposes the temporary client, which unsubscribes and closes the
            // channel, whatever the ring result.
            using (GatewayClientAPI client = new GatewayClientAPI(ipAddress, port))
                if (client.RingThePhone(phoneNumber))
                    return true;
            return false;
        }

        /// <summary>
        /// Will establish a temporary connection to the given
        /// server and ring the phone number provided via phone, then closeing the connection after
        /// the send.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <param name="phoneNumber"></param>
        /// <param name="approve"></param>
        /// <returns></returns>
        public static bool RingThePhone(string ipAddress, string port, string phoneNumber, bool approve)
        {
            using (GatewayClientAPI client = new GatewayClientAPI(ipAddress, port))
                if (client.RingThePhone(phoneNumber, approve))
                    return true;
            return false;
        }

        /// <summary>
        /// Re-raises the callback object's event on this instance, so users subscribe to
        /// GatewayClientAPI and never see the callback object. This runs on whatever thread WCF
        /// delivers the callback on.
        /// </summary>
        private void callback_NewMessage(string message, string phone, DateTime incommingTime)
        {
            this.NewMessage?.Invoke(message, phone, incommingTime);
        }

        private void callback_NewCall(string phone, DateTime incommingTime)
        {
            this.NewCall?.Invoke(phone, incommingTime);
        }
    }
}
