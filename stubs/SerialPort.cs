// Stand-in for System.IO.Ports.SerialPort, compiled into GatewayCommon only off Windows (see
// README.md). Mono's SerialPort never raises DataReceived and cannot open a pseudo-terminal on these
// machines, and no modem is attached, so DeviceControl could read nothing. This one is wired to the
// GsmModem stand-in of the same port name and has only the members that the gateway uses.
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using Stubs;

namespace System.IO.Ports
{
    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPort
    {
        private GsmModem modem;
        private BlockingCollection<string> replies;
        private byte[] input = new byte[0];
        private int inputPosition;

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }
        public bool DtrEnable { get; set; }
        public bool RtsEnable { get; set; }
        public string NewLine { get; set; } = "\n";
        public int ReadBufferSize { get { return 4096; } }
        public bool IsOpen { get { return modem != null; } }
        public int BytesToRead { get { return input.Length - inputPosition; } }

        /// <summary>
        /// Raised once for each reply of the modem, in order, on the port's own thread.
        /// </summary>
        public event SerialDataReceivedEventHandler DataReceived;

        /// <summary>
        /// Connects the port to the modem of its name; a port that is open elsewhere is busy.
        /// </summary>
        public void Open()
        {
            if (IsOpen)
                throw new InvalidOperationException("The port is already open.");
            replies = new BlockingCollection<string>();
            modem = GsmModem.Connect(PortName, this);
            Thread events = new Thread(RaiseDataReceived);
            events.IsBackground = true;
            events.Start(replies);
        }

        public void Close()
        {
            if (IsOpen)
            {
                modem.Disconnect();
                modem = null;
                replies.CompleteAdding();
            }
        }

        public void WriteLine(string text)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The port is closed.");
            modem.Receive(text + NewLine);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            count = Math.Min(count, BytesToRead);
            Array.Copy(input, inputPosition, buffer, offset, count);
            inputPosition += count;
            return count;
        }

        /// <summary>
        /// Called by the modem with one reply, which the port's thread raises as one DataReceived.
        /// </summary>
        internal void Reply(string text)
        {
            replies.Add(text);
        }

        private void RaiseDataReceived(object queue)
        {
            foreach (string reply in ((BlockingCollection<string>)queue).GetConsumingEnumerable())
            {
                input = Encoding.ASCII.GetBytes(reply);
                inputPosition = 0;
                if (DataReceived != null)
                    DataReceived(this, new SerialDataReceivedEventArgs());
            }
        }
    }
}
