using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using GatewayCommon;

namespace GatewayAPI
{
    /// <summary>
    /// Server side service that implements IServerMethods
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ServerControl : IServerMethods, IDisposable
    {
        private string gatewaySerialPort = "COM11";
        /// <summary>
        /// This dictionary is static, so it is shared by every ServerControl in the process. It
        /// maps each client guid to that client's callback channel.
        /// </summary>
        private static Dictionary<Guid, IServerCallbacks> callbacks = new Dictionary<Guid, IServerCallbacks>();
        private bool isAlive = false;
        private int onlineClients = 0;
        private GatewayControl gatewayControl;
        public string pin = "4511";

        /// <summary>
        /// Event will notify when StatusChange occured to the server.
        /// See GatewayServerStatusHandler for info.
        /// </summary>
        public static event GatewayServerStatusHandler StatusChange;
        /// <summary>
        /// Event will notify when a client is disconnected from the server.
        /// See GatewayServerOnlineHandler for info.
        /// </summary>
        public static event GatewayServerOnlineHandler ClientDisconnected;
        /// <summary>
        /// Event will notify when a new client is connected to the server.
        /// See GatewayServerOnlineHandler for info.
        /// </summary>
        public static event GatewayServerOnlineHandler ClientConnected;
        /// <summary>
        /// Event will notify client, when a new incomming call occurs.
        /// See GatewayCallHandler for info.
        /// </summary>
        public static event GatewayCallHandler IncommingCall;
        /// <summary>
        /// Event will notify client, when a new incomming message occurs.
        /// See GatewayMessageHandler for info.
        /// </summary>
        public static event GatewayMessageHandler IncommingMessage;
        /// <summary>
        /// Event will notify client, when a sent call occurs.
        /// See GatewayCallHandler for info.
        /// </summary>
        public static event GatewayCallHandler OutgoingCall;
        /// <summary>
        /// Event will notify client, when a sent message occurs.
        /// See GatewayMessageHandler for info.
        /// </summary>
        public static event GatewayMessageHandler OutgoingMessage;

        /// <summary>
        /// This is used to say wheter the server
        /// is online and heart beats.
        /// </summary>

        public bool IsAlive
        {
            get { return this.isAlive; }
        }

        /// <summary>
        /// Will return the gateway device seria port
        /// </summary>
        public string GatewaySerialPort
        {
            get { return gatewaySerialPort; }
            set { gatewaySerialPort = value; }
        }

        /// <summary>
        /// Will return the online clients count
        /// </summary>
        public int OnlineClients
        {
            get { return onlineClients; }
        }

        /// <summary>
        /// Will create a new server control and open it.
        /// </summary>
        public ServerControl()
        {
            // GatewayServerAPI made without a pin uses this parameterless constructor, so the
            // default serial port and pin apply.
            Open();
        }

        /// <summary>
        /// Will create a new server control and open it providing pin and gateway device serial port.
        /// </summary>
        /// <param name="gatewaySerialPort"></param>
        /// <param name="pin"></param>
        public ServerControl(string gatewaySerialPort, string pin)
        {
            this.pin = pin;
            this.gatewaySerialPort = gatewaySerialPort;
            Open();
        }

        ~ServerControl()
        {
            Close();
        }
     
        /// <summary>
        /// Will close and dispose this instance.
        /// </summary>
        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Will open the gateway comminication on the server side.
        /// </summary>
        /// <returns></returns>
        public void Open()
        {
            gatewayControl = new GatewayControl(gatewaySerialPort);
            gatewayControl.IncommingMessage += new GatewayControl.IncommingMessageHandler(gatewayControl_IncommingMessage);
            gatewayControl.IncommingCall += new GatewayControl.IncommingCallHandler(gatewayControl_IncommingCall);
            // The gateway asks for the pin through this event, so the pin must be set before Open
            // runs. The two-argument constructor assigns it first for this reason.
            gatewayControl.SetPin += new GatewayControl.PinRequestHandler(gatewayControl_SetPin);
            // isAlive goes true as soon as the handlers are wired, and StatusChange reports it
            // right away.
            isAlive = true;
            if (StatusChange != null)
                StatusChange.Invoke(isAlive);
        }

        /// <summary>
        /// Will close the gateway communication on the server side.
        /// </summary>
        public void Close()
        {
            isAlive = false;
            if (StatusChange != null)
                StatusChange(isAlive);
            // The device is disposed only while it reports alive, so closing twice does not dispose
            // it again; gatewayControl is null when the GatewayControl constructor threw.
            if (gatewayControl != null && gatewayControl.IsAlive)
                gatewayControl.Dispose();
        }

        /// <summary>
        /// Will return wheter the server is alive.
        /// </summary>
        /// <returns></returns>
        public bool IsServerAlive()
        {
            return this.isAlive;
        }

        /// <summary>
        /// Will add a client to subscription for real time information.
        /// </summary>
        /// <param name="clientGuid"></param>
        public void SubscribeCallback(Guid clientGuid)
        {
            IServerCallbacks tmp;
            // A repeated subscribe with a guid that is already registered is ignored. It does not
            // replace the channel or count the client twice. Clients call in on several threads at
            // once, so every use of the shared dictionary and the counter holds its lock.
            lock (callbacks)
            if (!callbacks.TryGetValue(clientGuid, out tmp))
            {
                // OperationContext.Current is the calling client's context, so this captures that
                // client's duplex callback channel. It is only valid inside a service call.
                callbacks.Add(clientGuid, OperationContext.Current.GetCallbackChannel<IServerCallbacks>());
                onlineClients++;
                if (ClientConnected != null)
                    ClientConnected(onlineClients);
            }
        }

        /// <summary>
        /// Method will unsubscribe a client to be calback to real time event.
        /// </summary>
        /// <param name="clientGuid"></param>
        public void UnsubscribeCallback(Guid clientGuid)
        {
            IServerCallbacks tmp;
            // Unsubscribing an unknown guid is a no-op, so onlineClients never drops for a client
            // that was not counted.
            lock (callbacks)
            if (callbacks.TryGetValue(clientGuid, out tmp))
            {
                callbacks.Remove(clientGuid);

                onlineClients--;
                if (ClientDisconnected != null)
                    ClientDisconnected(onlineClients);
            }
        }

        /// <summary>
        /// Will test if the gateway communication is OK.
        /// </summary>
        /// <returns></returns>
        public bool Test()
        {
            if (this.gatewayControl.IsAlive)
                if (this.gatewayControl.TestCommunication())
                    return true;
            return false;
        }

        /// <summary>
        /// This will return gateway information if the gateway device is connected
        /// and online.
        /// Information available:
        /// Software version
        /// Device manifacturer
        /// IMEI numer of the device
        /// </summary>
        /// <returns></returns>
        public string[] GetGatewayInformation()
        {
            if (this.gatewayControl.IsAlive)
                return this.gatewayControl.GetGatewayInformation();
            return null;
        }

        /// <summary>
        /// Will return the gateway signal status information.
        /// returns 0 in any other than signal status.
        /// </summary>
        /// <returns></returns>
        public int GetSignalStatus()
        {
            if (this.gatewayControl.IsAlive)
                return this.gatewayControl.GetSignalStatus();
            return 0;
        }

        /// <summary>
        /// Will send a sms message with the gateway device.
        /// the approve parammeter is only used if its destination phone
        /// number that are unknow to the gateway device saved contacts and
        /// SMS storage.
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <param name="smsMessage"></param>
        /// <param name="approve"></param>
        /// <returns></returns>
        public bool SendSMS(string phoneNumber, string smsMessage, bool approve)
        {
            if (this.gatewayControl.IsAlive)
                if (this.gatewayControl.SendSMS(phoneNumber, smsMessage, approve))
                {
                    // OutgoingMessage fires only after the device reports a successful send. It is
                    // stamped with the server's local time.
                    if (OutgoingMessage != null)
                        OutgoingMessage(smsMessage, phoneNumber, DateTime.Now);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Will dial a phone with the gateway device.
        /// the approve parammeter is only used if its destination phone
        /// number that are unknow to the gateway device saved contacts and
        /// SMS storage.
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <param name="approve"></param>
        /// <returns></returns>
        public bool RingThePhone(string phoneNumber, bool approve)
        {
            if (this.gatewayControl.IsAlive)
                if (this.gatewayControl.RingThePhone(phoneNumber, approve))
                {
                    // OutgoingCall fires only after the device reports the dial succeeded.
                    if (OutgoingCall != null)
                        OutgoingCall(phoneNumber, DateTime.Now);
                    return true;
                }
            return false;
        }

        void gatewayControl_IncommingCall(string phoneNumber, DateTime incommingDate)
        {
            if (IncommingCall != null)
                IncommingCall(phoneNumber, incommingDate);
            // Each call notification is one-way, so the server sends it to every subscribed client
            // and does not wait for them to handle it. A client whose channel fails has gone away
            // without unsubscribing, so it is unsubscribed and the others are still told.
            lock (callbacks)
            foreach (KeyValuePair<Guid, IServerCallbacks> callback in callbacks.ToArray())
            {
                try { callback.Value.IncommingCall(phoneNumber, incommingDate); }
                catch (Exception) { UnsubscribeCallback(callback.Key); }
            }
        }

        void gatewayControl_IncommingMessage(string phoneNumber, string message, DateTime incommingDate)
        {
            if (IncommingMessage != null)
                IncommingMessage(message, phoneNumber, incommingDate);
            // Each client receives the message in the IServerCallbacks parameter order, message
            // then phone.
            lock (callbacks)
            foreach (KeyValuePair<Guid, IServerCallbacks> callback in callbacks.ToArray())
            {
                try { callback.Value.IncommingMessage(message, phoneNumber, incommingDate); }
                catch (Exception) { UnsubscribeCallback(callback.Key); }
            }
        }

        string gatewayControl_SetPin()
        {
            return pin;
        }
    }
}
