// Stand-in for the GSM modem and its SIM at the far end of a serial port, compiled into GatewayCommon
// only off Windows (see README.md): no modem is attached on these machines. A SerialPort stand-in
// that opens its port name talks to it. Echo is on, a command line ends at CR or LF, and replies are
// framed "\r\n...\r\n" as a modem frames them. It keeps what it received, sent and dialled, and on
// request delivers an incoming SMS, an incoming call, NORMAL POWER DOWN or any other text.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace Stubs
{
    public class GsmModem
    {
        private const string Ok = "\r\nOK\r\n";
        private static readonly Dictionary<string, GsmModem> modems = new Dictionary<string, GsmModem>();
        private readonly List<string> received = new List<string>();
        private readonly List<KeyValuePair<string, string>> outbox = new List<KeyValuePair<string, string>>();
        private readonly List<string> dialled = new List<string>();
        private SerialPort port;
        private string line = string.Empty;
        // The number of the SMS whose text is being typed after the "> " prompt, else null.
        private string smsNumber;
        private bool pinEntered;

        /// <summary>
        /// Puts a new modem on the port name, in place of the one that was there.
        /// </summary>
        public GsmModem(string portName)
        {
            Manufacturer = "Stub";
            Model = "GSM Modem";
            Revision = "1.0";
            SerialNumber = "350000000000001";
            SignalQuality = 20;
            BatteryChargeStatus = 1;
            BatteryChargeLevel = 100;
            lock (modems)
                modems[portName] = this;
        }

        /// <summary>
        /// The SIM's PIN; null for a SIM without PIN.
        /// </summary>
        public string Pin { get; set; }
        /// <summary>
        /// The rssi of +CSQ; 99 (not known) means no network, and an SMS then fails.
        /// </summary>
        public int SignalQuality { get; set; }
        /// <summary>
        /// The bcs of +CBC: 1 when externally powered, 0 on battery.
        /// </summary>
        public int BatteryChargeStatus { get; set; }
        /// <summary>
        /// The bcl of +CBC, in percent.
        /// </summary>
        public int BatteryChargeLevel { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Revision { get; set; }
        public string SerialNumber { get; set; }

        public bool IsConnected { get { lock (this) return port != null; } }
        /// <summary>
        /// The command lines received, in order.
        /// </summary>
        public string[] Received { get { lock (this) return received.ToArray(); } }
        /// <summary>
        /// The SMS sent, as number and text.
        /// </summary>
        public KeyValuePair<string, string>[] Outbox { get { lock (this) return outbox.ToArray(); } }
        /// <summary>
        /// The numbers dialled.
        /// </summary>
        public string[] Dialled { get { lock (this) return dialled.ToArray(); } }

        private bool SimLocked { get { return Pin != null && !pinEntered; } }

        /// <summary>
        /// Delivers an incoming SMS as +CMT, the header line, then the text.
        /// </summary>
        public void DeliverSms(string phoneNumber, string message)
        {
            Unsolicited("\r\n+CMT: \"" + phoneNumber + "\",,\"" + DateTime.Now.ToString("yy/MM/dd,HH:mm:ss") + "+00\"\r\n" + message + "\r\n");
        }

        /// <summary>
        /// Delivers an incoming call as RING, then +CLIP with the caller's number.
        /// </summary>
        public void Call(string phoneNumber)
        {
            Unsolicited("\r\nRING\r\n\r\n+CLIP: \"" + phoneNumber + "\",145,\"\",,\"\",0\r\n");
        }

        public void PowerDown()
        {
            Unsolicited("\r\nNORMAL POWER DOWN\r\n");
        }

        internal static GsmModem Connect(string portName, SerialPort serialPort)
        {
            GsmModem modem;
            lock (modems)
                if (portName == null || !modems.TryGetValue(portName, out modem))
                    throw new IOException("The port '" + portName + "' does not exist.");
            lock (modem)
            {
                if (modem.port != null)
                    throw new UnauthorizedAccessException("Access to the port '" + portName + "' is denied.");
                modem.port = serialPort;
                modem.line = string.Empty;
                modem.smsNumber = null;
            }
            return modem;
        }

        internal void Disconnect()
        {
            lock (this)
                port = null;
        }

        /// <summary>
        /// Takes what the port wrote: each command line is echoed and answered in one reply; after
        /// the "> " prompt of AT+CMGS the text up to Ctrl+Z is the SMS.
        /// </summary>
        internal void Receive(string text)
        {
            lock (this)
                foreach (char c in text)
                {
                    if (smsNumber != null && c == (char)26)
                    {
                        string message = line.Trim('\r', '\n');
                        if (SignalQuality == 99)
                            Reply(message + "\r\r\n+CMS ERROR: 331\r\n");
                        else
                        {
                            outbox.Add(new KeyValuePair<string, string>(smsNumber, message));
                            Reply(message + "\r\r\n+CMGS: " + outbox.Count + "\r\n" + Ok);
                        }
                        smsNumber = null;
                        line = string.Empty;
                    }
                    else if (smsNumber == null && (c == '\r' || c == '\n'))
                    {
                        if (line.Length > 0)
                            Reply(line + "\r" + Answer(line));
                        line = string.Empty;
                    }
                    else
                        line += c;
                }
        }

        private string Answer(string command)
        {
            received.Add(command);
            string upper = command.ToUpperInvariant();
            string argument = command.Substring(command.IndexOf('=') + 1).Trim('"');
            switch (upper)
            {
                case "AT":
                case "ATH":
                case "AT+CLIP=1":
                case "AT+CMGF=1":
                    return Ok;
                case "AT+CPIN?":
                    return "\r\n+CPIN: " + (SimLocked ? "SIM PIN" : "READY") + "\r\n" + Ok;
                case "AT+CSQ":
                    return "\r\n+CSQ: " + SignalQuality + ",0\r\n" + Ok;
                case "AT+CBC":
                    return "\r\n+CBC: " + BatteryChargeStatus + "," + BatteryChargeLevel + "\r\n" + Ok;
                case "AT+CGMI":
                    return "\r\n" + Manufacturer + "\r\n" + Ok;
                case "AT+CGMM":
                    return "\r\n" + Model + "\r\n" + Ok;
                case "AT+CGMR":
                    return "\r\n" + Revision + "\r\n" + Ok;
                case "AT+CGSN":
                    return "\r\n" + SerialNumber + "\r\n" + Ok;
            }
            if (upper.StartsWith("AT+CNMI="))
                return Ok;
            if (upper.StartsWith("AT+CPIN="))
            {
                if (argument != Pin)
                    return "\r\n+CME ERROR: 16\r\n";
                pinEntered = true;
                return Ok;
            }
            bool sms = upper.StartsWith("AT+CMGS=");
            bool dial = upper.StartsWith("ATD") && upper.EndsWith(";");
            if ((sms || dial) && SimLocked)
                return "\r\n+CME ERROR: 11\r\n";
            if (sms)
            {
                smsNumber = argument;
                return "\r\n> ";
            }
            if (dial)
            {
                dialled.Add(command.Substring(3, command.Length - 4));
                return Ok;
            }
            return "\r\nERROR\r\n";
        }

        /// <summary>
        /// Sends text that no command asked for, as one read of the port.
        /// </summary>
        public void Unsolicited(string text)
        {
            lock (this)
                Reply(text);
        }

        private void Reply(string text)
        {
            if (port != null)
                port.Reply(text);
        }
    }
}
