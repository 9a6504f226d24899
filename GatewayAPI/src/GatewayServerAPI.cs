using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace GatewayAPI
{
    /// <summary>
    /// The server side implementation via API for GateWay.
    /// You can instance this class to have a server that will be
    /// connected to the gateway device and accept clients using
    /// the server side availability.
    /// With this you can open and close the server and also manage
    /// types of connections by specifying IP Address, Port and how many
    /// clients can log in at the same time and requesting new connections.
    /// Also you can take a look at the status change via events.
    /// </summary>
    public class GatewayServerAPI : IDisposable
    {

        private string ipAddress = "localhost";
        private string port = "9080";
        private int maxClients = 24;
        private bool isAlive = false;
        private ServiceHost host;
        private ServerControl control;
        private string pin;

        /// <summary>
        /// Event will notify when StatusChange occured to the server.
        /// See GatewayServerStatusHandler for info.
        /// </summary>
        public event GatewayServerStatusHandler StatusChange;

        /// <summary>
        /// This will determine the server online status.
        /// </summary>
        public bool IsAlive
        {
            get { return this.isAlive; }
        }

        /// <summary>
        /// Semi constructor with informations.
        /// </summary>
        public GatewayServerAPI()
        {
            Open();
        }

        /// <summary>
        /// Semi constructor with informations.
        /// </summary>
        /// <param name="pin"></param>
        public GatewayServerAPI(string pin)
        {
            this.pin = pin;
            Open();
        }

        /// <summary>
        /// Semi constructor with informations.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        public GatewayServerAPI(string pin, string ipAddress, string port)
        {
            this.pin = pin;
            this.ipAddress = ipAddress;
            this.port = port;
            Open();
        }

        /// <summary>
        /// Semi constructor with informations.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <param name="maxClients"></param>
        public GatewayServerAPI(string pin, string ipAddress, string port, int maxClients)
        {
            this.pin = pin;
            this.ipAddress = ipAddress;
            this.port = port;
            this.maxClients = maxClients;
            Open();
        }

        /// <summary>
        /// Destructor, closes the server on any failure.
        /// </summary>
        ~GatewayServerAPI()
        {
            Close();
        }

        /// <summary>
        /// implementation of IDisposable.
        /// This will execute the the close method.
        /// </summary>
        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Open the server itself
        /// Also binds on NetTcpBind of socket.net
        /// </summary>
        public void Open()
        {
            try
            {
                // The ServerControl is made here, so that it has the pin before it opens the modem,
                // and handed to the host as the single instance that all sessions share.
                control = pin == null ? new ServerControl() : new ServerControl("COM11", pin);
                host = new ServiceHost(control);
                host.AddServiceEndpoint(typeof(IServerMethods), new NetTcpBinding(), "net.tcp://" + ipAddress + ":" + port + "/GatewayCommunication");
                ServiceThrottlingBehavior _throttle = new ServiceThrottlingBehavior();
                // maxClients caps both concurrent sessions and concurrent calls. With the default
                // of 24, a 25th session waits until another one closes.
                _throttle.MaxConcurrentSessions = this.maxClients; //Maximum number of connections to the server.
                _throttle.MaxConcurrentCalls = this.maxClients; // maximum client calls
                host.Description.Behaviors.Add(_throttle);

                // StatusChange(true) is raised only after host.Open succeeds. Any exception during
                // setup or opening goes to Close, which reports false instead.
                host.Open();
                isAlive = true;
                if (StatusChange != null)
                    this.StatusChange(isAlive);
            }
            catch (Exception)
            {
                Close();
            }
        }

        /// <summary>
        /// Closes the server connection.
        /// </summary>
        public void Close()
        {
            isAlive = false;
            if (StatusChange != null)
                this.StatusChange(isAlive); 
            // The host is aborted before it is closed, so any open client sessions are dropped
            // rather than waited on.
            host.Abort();
            host.Close();
            // The host does not dispose the instance it was given, and its modem link would run on.
            control.Dispose();
        }
    }

}
