using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace GatewayCommon
{
    public class GatewayControl : IDisposable
    {
        #region Delegates

        /// <summary>
        /// Metoda zpracování příchozího volání.
        /// </summary>
        /// <param name="phoneNumber">telefonní číslo</param>
        /// <param name="incommingDate">datum/čas příchozího volání</param>
        public delegate void   IncommingCallHandler(string phoneNumber, DateTime incommingDate);
        /// <summary>
        /// Metoda zpracování příchozí SMS zprávy.
        /// </summary>
        /// <param name="phoneNumber">telefonní číslo</param>
        /// <param name="message">zpráva</param>
        /// <param name="incommingDate">datum/čas příchozího volání</param>
        public delegate void            IncommingMessageHandler(string phoneNumber, string message, DateTime incommingDate);
        /// <summary>
        /// Metoda která je volána při změně stavu modemu.
        /// </summary>
        public delegate void            StatusChangeHandler(bool alive);
        /// <summary>
        /// Metoda která je volána při přijetí odpovědi na AT komandu.
        /// </summary>
        /// <param name="command">odeslaný příkaz</param>
        /// <param name="answer">odpověď na příkaz</param>
        /// <param name="parameters">parametry odpovědi</param>
        public delegate void            CommandReceiveHandler(string command,string answer, string parameters, DateTime receiveDate);
        /// <summary>
        /// Metoda která je volána při odeslání  AT komandy modemu.
        /// </summary>
        /// <param name="command">odeslaný příkaz</param>
        /// <param name="sendDate">datum/čas odeslání</param>
        public delegate void            CommandSendHandler(string command, DateTime sendDate);
        

        public delegate string          PinRequestHandler();
        #endregion

        #region Declaration
        /// <summary>
        /// Příchozí hovor.
        /// </summary>
        public event IncommingCallHandler   IncommingCall;
        /// <summary>
        /// Příchozí zpráva.
        /// </summary>
        public event IncommingMessageHandler IncommingMessage;
        /// <summary>
        /// Změna stavu modemu.
        /// </summary>
        public event StatusChangeHandler    StatusChange;
        /// <summary>
        /// Odpověď na AT komandu.
        /// </summary>
        public event CommandReceiveHandler  CommandReceive;
        /// <summary>
        /// Odeslaní AT komandy modemu.
        /// </summary>
        public event CommandSendHandler     CommandSend;
        /// <summary>
        /// Event, kterzvý požaduje zadání PIN.
        /// </summary>
        public event PinRequestHandler SetPin;

        #region EnumClass

        /// <summary>
        /// Enum pro definici stavů při zjišťování zda byl proveden hovor.
        /// </summary>
        enum CallAnswerEnum 
        {
            /// <summary>
            /// Tel. číslo bylo obsazeno.
            /// </summary>
            BUSY =0,
            /// <summary>
            /// Tel. číslo nenalezeno.
            /// </summary>
            NO_CARRIER = 1,
            /// <summary>
            /// Nikdo nezvedne telefon (pokud se přeruší)
            /// </summary>
            NO_ANSWER = 2,
            /// <summary>
            /// Nedostupný signál.
            /// </summary>
            NO_DIALTONE = 3,
            /// <summary>
            /// Modem žádnou odpověď nevrátil.
            /// </summary>
            NONE = 4
        }

        /// <summary>
        /// Enmum pro určení návratového stavu odpovědi.
        /// </summary>
        enum FindCommandEnum
        {   /// <summary>
            /// Odpověď na komandu nebyla nalezena.
            /// </summary>
            NotFound = 0,
            /// <summary>
            /// Odpověď je v pořádku.
            /// </summary>
            SuccessCommand = 1,
            /// <summary>
            /// Odpověď je chybná.
            /// </summary>
            ErrorCommand = 2
        }
        #endregion

 
        /// <summary>
        /// Struktura pro definici odchozího AT komandy.
        /// </summary>
        private struct SendingCommand
        {
            /// <summary>
            /// AT komandy.
            /// </summary>
            public string       command;
            /// <summary>
            /// Datum/Čas odeslání komandy.
            /// </summary>
            public DateTime     sendingDate;
        }

        /// <summary>
        /// Struktura pro definici přijatého AT komandy.
        /// </summary>
        private struct ReceiveCommand
        {
            /// <summary>
            /// AT komanda.
            /// </summary>
            public string       command;
            /// <summary>
            /// Odpověď.
            /// </summary>
            public string       answer;
            /// <summary>
            /// Parametr odpovědi.
            /// </summary>
            public string       parameter;
            /// <summary>
            /// Datum/Čas přijetí odpovědi.
            /// </summary>
            public DateTime     receiveDate;
        }


        /// <summary>
        /// Fronta odchozích AT komandy.
        /// </summary>
        private Queue<SendingCommand> queueSending;
        /// <summary>
        /// Fronta příchozích odpovědí na AT komandy.
        /// </summary>
        private Queue<ReceiveCommand> queueReceive;
        /// <summary>
        /// Vlákno pro zpracování fornty.
        /// </summary>
        private Thread commandService;
        /// <summary>
        /// Třída ovládající Žařízení.
        /// </summary>
        private DeviceControl device;

        /// <summary>
        /// Buffer pro příchozí data. Je potřeba v situaci, kdy nejsou přijatá všechna data a neměla zpracovávat.
        /// </summary>
        private string receiveDataTemp = string.Empty;

        private bool isAlive = false;
        public bool IsAlive { get { return isAlive; } }


        #endregion

        #region Constructors
        /// <summary>
        /// Konstruktor třídy.
        /// </summary>
        /// <param name="devicePort">Jméno portu zařízení.</param>
        public GatewayControl(string devicePort)
        {
            device = new DeviceControl(devicePort);
            this.Open();
        }
        /// <summary>
        /// Konstruktor třídy.
        /// </summary>
        /// <param name="devicePort">Parametry serioveho portu.</param>
        public GatewayControl(SerialPort devicePort)
        {
            device = new DeviceControl(devicePort);
            this.Open();
        }

        /// <summary>
        /// The finalizer calls Close for an instance that was not disposed; Dispose suppresses it.
        /// </summary>
        ~GatewayControl()
        {
            this.Close();
        }

        #endregion   

        #region Other methods

        public void Dispose()
        {
            this.Close();
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Metoda pro zahájení komunikace s modemem.
        /// </summary>
        public void Open()
        {
            this.queueReceive = new Queue<ReceiveCommand>();
            this.queueSending = new Queue<SendingCommand>();
            
            this.commandService = new Thread(new ThreadStart(this.CommandService));
            // A background thread does not keep the process running when the instance is dropped.
            this.commandService.IsBackground = true;
            this.commandService.Start();

            this.device.CommandReceived     += new DeviceControl.DeviceEventHandler(this.ReceivedData);

            if (this.device.IsAlive)
            {
                // isAlive must be true before TestCommunication, because SendCommand refuses to
                // queue anything while IsAlive is false.
                this.isAlive = true;
                if (this.TestCommunication() == true)
                {
                    int tryConnect = 10;
                    // Presetting is tried up to 12 times (counter 10 down to -1) with 200 ms
                    // between attempts; StatusChange(true) is raised whether or not it succeeded.
                    while (!this.GatewayPreSetting() && tryConnect >= 0)
                    {
                        System.Threading.Thread.Sleep(200);
                        tryConnect--;
                    }
                    if (this.StatusChange != null) this.StatusChange(true);
                }
                else
                    this.isAlive = false;
            }
        }
        /// <summary>
        /// Metoda pro zakočení komunikace s modemem.
        /// </summary>
        public void Close()
        {
            if(this.StatusChange != null) this.StatusChange(false);
            this.isAlive = false;
            if(this.device.IsAlive)   this.device.Close();
            // The service thread loops forever, so Abort is the only way it stops.
            if (this.commandService != null) 
                if (this.commandService.IsAlive)  this.commandService.Abort();
        }
        /// <summary>
        /// Metoda pro zpracování příchozích dat.
        /// </summary>
        private void ReceivedData(string  incommingData)
        {
            // Text held back from a previous chunk is prepended first, so a notification split
            // across two reads is rewritten below once it is complete.
            string data = receiveDataTemp + incommingData;
            receiveDataTemp = string.Empty;
            data = data.Replace("\0", String.Empty);
            // RING lines are dropped because the call is reported through the +CLIP line that
            // follows; keeping them would produce a record with no number.
            data = data.Replace("\r\nRING\r\n", String.Empty);
            // Incoming call and SMS notifications are renamed to the marker words NEWCALL and
            // NEWSMS followed by the "\r\r\n" joiner, so the parsing below can recognise them by
            // their first field instead of by the modem's own prefix.
            data = data.Replace("\r\n+CLIP: ", "NEWCALL\r\r\n");
            data = data.Replace("\r\n+CMT: ", "NEWSMS\r\r\n");
          
            if (!String.IsNullOrEmpty(data))
            {
                // An unsolicited SMS arrives as header and body on separate CRLF lines; rewriting
                // them to the "\r\r\n" joiner keeps the marker, header and body in one record so
                // the switch below sees commandTemp[1] as the header and commandTemp[2] as the
                // body.
                if (data.Split(new string[1] { "\r\r\n" }, StringSplitOptions.RemoveEmptyEntries)[0] == "NEWSMS")
                {
                    data = data.Replace("\r\n", "\r\r\n");
                    data = data.Replace("\r\r\r\n", "\r\r\n");
                    if (data.EndsWith("\r\r\n")) data = data.Remove(data.Length - 2, 1);
                }
                data = data.Replace("\r\n\r\n", "\r\r\n");
                // A chunk is parsed only when it ends in a newline or in the "> " prompt that
                // AT+CMGS waits for; anything else is stored in receiveDataTemp and joined with
                // the next chunk.
                if (data[data.Length - 1].ToString() == "\n" ||
                        (data[data.Length - 1].ToString() == " " && data[data.Length - 2].ToString() == ">"))
                {
                    string dataStr;
                    receiveDataTemp = string.Empty;

                    // Within one record the parts are joined by a single "\r" and records are
                    // separated by "\r\n"; for example "AT\r\r\nOK\r\n" becomes the record
                    // "AT\rOK", giving command "AT" and answer "OK".
                    string[] comandString = data.Replace("\r\r\n", "\r").Split(new string[1] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    string[] commandTemp;

                    for (int i = 0; i < comandString.Length; i++)
                    {
                        dataStr = comandString[i];
                        if (!String.IsNullOrEmpty(dataStr))
                        {
                            commandTemp = dataStr.Split(new string[1] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
                            switch (commandTemp[0])
                            {
                                case "NORMAL POWER DOWN":
                                    if (this.StatusChange != null) this.StatusChange(false);
                                    this.isAlive = false;
                                    break;
                                case "NEWSMS":
                                    if (this.IncommingMessage != null) this.IncommingMessage(commandTemp[1].Replace("\"", String.Empty).Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0], commandTemp[2], DateTime.Now);
                                    break;
                                case "NEWCALL":
                                    // The incoming call is hung up straight away with ATH before
                                    // the handler runs, so the gateway never stays connected on an
                                    // inbound call.
                                    this.device.SendData("ATH");
                                    if (this.IncommingCall != null) this.IncommingCall(commandTemp[1].Replace("\"", String.Empty).Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0], DateTime.Now);
                                    break;
                                case "AT+CPIN?":
                                    if (commandTemp[1].Contains("SIM PIN"))
                                    {
                                        if (this.SetPin != null)
                                        {
                                            string pin = this.SetPin();
                                            // The PIN command is retried every 200 ms until it is
                                            // queued; this loop runs on the thread that delivers
                                            // serial data, so no further data is parsed while it
                                            // waits.
                                            while (!this.SendCommand("AT+CPIN=\"" + pin + "\""))
                                                System.Threading.Thread.Sleep(200);
                                        }
                                    }
                                    break;
                                default:
                                    // A two-part record is command and answer; with three parts
                                    // the middle one is the parameter line (for example "+CSQ:
                                    // 20,0") and the last is the final result, hence the swapped
                                    // argument order.
                                    if (commandTemp.Count() == 2)
                                    {
                                        AddReceiveDataToQueue(commandTemp[0], commandTemp[1]);
                                    }
                                    if (commandTemp.Count() == 3)
                                    {
                                        AddReceiveDataToQueue(commandTemp[0], commandTemp[2], commandTemp[1]);
                                    }
                                    break;
                            }
                        }
                    }
                }
                else receiveDataTemp += data;
            }
        }
        /// <summary>
        /// Metoda pro rozesílání fronty odchozích komandy.
        /// </summary>
        private void CommandService()
        {
            int waitTime = 0;
            int time = 200;
            int maxQueueCount = 5;
            while (true)
            {
                if (queueSending.Count > 0)
                {
                    if (device.IsAlive)
                    {
                        SendingCommand command;
                        lock (queueSending) command = queueSending.Dequeue();
                        // A command that the device fails to send is put back at the end of the
                        // queue, so it may be sent after commands queued later than it.
                        if (!device.SendData(command.command)) lock (queueSending) queueSending.Enqueue(command);
                         else { if (CommandSend != null)  CommandSend(command.command, command.sendingDate); }
                    }
                }
                // The pause shrinks as the queue grows: with 200 ms and a limit of 5, an empty
                // queue waits 200 ms, three queued commands wait 200 - 3*40 = 80 ms, and five or
                // more do not wait at all.
                if (queueSending.Count < maxQueueCount) waitTime = time - (queueSending.Count * (time / maxQueueCount));
                else waitTime = 0;
                System.Threading.Thread.Sleep(waitTime);
            }
        }
        /// <summary>
        /// Metoda pro odeslní AT komandy modemu.
        /// </summary>
        /// <param name="command">AT komanda.</param>
        /// <returns>true = OK, false = error.</returns>
        public bool SendCommand(string command)
        {
            return this.SendCommand(command, "\r");
        }
        /// <summary>
        /// Metoda pro odeslání AT komandy.
        /// </summary>
        /// <param name="command">AT komanda.</param>
        /// <param name="endChar">Ukončovací znak.</param>
        public bool SendCommand(string command, string endChar)
        {
            if (!String.IsNullOrEmpty(command) && this.IsAlive)
            {
                SendingCommand newcommand = new SendingCommand();
                newcommand.command = command + endChar;
                newcommand.sendingDate = DateTime.Now;
                lock (queueSending) queueSending.Enqueue(newcommand);
                if (this.CommandSend != null)
                    this.CommandSend(newcommand.command, newcommand.sendingDate);
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Metoda pro odeslní AT komandy modemu.
        /// </summary>
        /// <param name="command">AT komanda.</param>
        /// <param name="successAnswer">Oďpoveď sedm související s přijetím dat.</param>
        /// <returns>true = OK, false = error.</returns>
        public bool SendCommand(string command, string[] successAnswer)
        {
            return this.SendCommand(command, "\r", successAnswer);
        }
        /// <summary>
        /// Metoda pro odeslání AT komandy.
        /// </summary>
        /// <param name="command">AT komanda.</param>
        /// <param name="endChar">Ukončovací znak.</param>
        /// <param name="successAnswer">Oďpoveď sedm související s přijetím dat.</param>
        public bool SendCommand(string command, string endChar, string[] successAnswer)
        {
            if (!String.IsNullOrEmpty(command) && this.IsAlive)
            {
                SendingCommand newcommand = new SendingCommand();
                newcommand.command = command + endChar;
                newcommand.sendingDate = DateTime.Now;
                lock (queueSending) queueSending.Enqueue(newcommand);
                if (this.CommandSend != null)
                    this.CommandSend(newcommand.command, newcommand.sendingDate);
                // With a null answer list the method returns as soon as the command is queued,
                // like the overload without answers.
                if (successAnswer == null) return true;
              
                // The answer is looked up under the command without endChar, because the modem
                // echoes the command text without it.
                switch (this.FindCommandAnswer(command, successAnswer))
                {
                    case FindCommandEnum.SuccessCommand:
                        return true;
                    case FindCommandEnum.ErrorCommand:
                        return false;
                    case FindCommandEnum.NotFound:
                        return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Metoda pro nastavení odpovědi od gatewaye.
        /// </summary>
        /// <returns>true/false - nastaveno</returns>
        private bool GatewayPreSetting()
        {
            if (this.device.IsAlive)
            {
                // CNMI routes new SMS directly to the serial line as +CMT, CLIP turns on caller
                // number reports, and CMGF=1 selects text mode; ReceivedData relies on all three
                // to recognise NEWSMS and NEWCALL.
                if (this.SendCommand("AT+CNMI=1,2,0,0,0", new string[1] { "OK" }) == false ) return false;
                if(this.SendCommand("AT+CLIP=1", new string[1] { "OK" }) == false) return false;
                if (this.SendCommand("AT+CMGF=1", new string[1] { "OK" })  == false) return false;
                // AT+CPIN? is only queued here; its answer is handled in ReceivedData, which asks
                // SetPin for the PIN when the SIM reports "SIM PIN".
                if(this.SendCommand("AT+CPIN?")  == false) return false;
                else return true;
            }
            else return false;
        }
        /// <summary>
        /// Metoda pro přidání přijatého komandy do fronty přijatých komandy.
        /// </summary>
        /// <param name="command">AT komanda.</param>
        /// <param name="answer">Odpověď na komandu.</param>
        private void AddReceiveDataToQueue(string command, string answer)
        {
            this.AddReceiveDataToQueue(command, answer, string.Empty);
        }
        /// <summary>
        /// Metoda pro přidání přijatého komandy do fronty přijatých komandy.
        /// </summary>
        /// <param name="command">AT komanda.</param>
        /// <param name="answer">Odpověď na komandu.</param>
        /// <param name="parameter">Parametry komandy.</param>
        private void AddReceiveDataToQueue(string command, string answer, string parameter)
        {
            ReceiveCommand newCommand = new ReceiveCommand();
            newCommand.command = command;
            newCommand.answer = answer;
            if (!String.IsNullOrEmpty(parameter))
                newCommand.parameter = parameter;
            newCommand.receiveDate = DateTime.Now;
            lock (queueReceive) queueReceive.Enqueue(newCommand);

            if (this.CommandReceive != null)
                this.CommandReceive(newCommand.command, newCommand.answer,newCommand.parameter, newCommand.receiveDate);
        }
        #endregion
        #region Function methods
        /// <summary>
        /// Metoda pro odeslání SMS zprávy.
        /// </summary>
        /// <param name="phoneNumber">Telefonní číslo.</param>
        /// <param name="smsMessage">Zpráva.</param>
        /// <param name="approve">Zda kontrolovat že zpráva by odeslána.</param>
        public bool SendSMS(string phoneNumber, string smsMessage, bool approve)
        {
            // A 9-digit number is treated as a Czech national number and gets the +420 prefix; a
            // 12-digit number gets only "+". The nine-digit result is 13 characters long, so the
            // second check does not add another "+".
            if (phoneNumber.Length == 9)
                phoneNumber = "+420" + phoneNumber;
            if (phoneNumber.Length == 12)
                phoneNumber = "+" + phoneNumber;
            // With approve each part must be answered OK, else false is returned; without it the
            // method returns true once every part has been handed to the modem.
            if (approve)
            {
                int i = 0;
                do
                {
                    // The text is sent in 160-character parts, one AT+CMGS per part: a
                    // 350-character message goes out as 160, 160 and 30 characters. An empty
                    // message still runs once and sends an empty part.
                    if ((i + 1) * 160 < smsMessage.Length)
                    {
                        this.SendCommand("AT+CMGS=\"" + phoneNumber + "\"", string.Empty);
                        // Busy-waits with no timeout until the "> " prompt is found among received
                        // answers; if the prompt never comes, this call never returns.
                        do { } while (!this.IsAnswerReceived(">"));
                        // The part is terminated by a newline and Ctrl+Z (character 26), which
                        // tells the modem to send the message text typed after the prompt.
                        if (!this.SendCommand(smsMessage.Substring(i * 160, 160), "\n" + ((char)26).ToString(), new string[1] { "OK" })) return false;
                    }
                    else
                    {
                        this.SendCommand("AT+CMGS=\"" + phoneNumber + "\"", string.Empty);
                        do { } while (!this.IsAnswerReceived(">"));
                        if (!this.SendCommand(smsMessage.Substring(i * 160, smsMessage.Length - i * 160), "\n" + ((char)26).ToString(), new string[1] { "OK" })) return false;
                    }
                    i++;
                } while (i < Convert.ToDouble(smsMessage.Length) / 160);
            }
            else
                {
                    int i = 0;
                    do
                        {
                            if ((i + 1) * 160 < smsMessage.Length)
                            {
                                this.SendCommand("AT+CMGS=\"" + phoneNumber + "\"", string.Empty);
                                do { } while (!this.IsAnswerReceived(">"));
                                this.SendCommand(smsMessage.Substring(i * 160, 160), "\n" + ((char)26).ToString());
                            }
                            else
                            {
                                this.SendCommand("AT+CMGS=\"" + phoneNumber + "\"", string.Empty);
                                do { } while (!this.IsAnswerReceived(">"));
                                this.SendCommand(smsMessage.Substring(i * 160, smsMessage.Length - i * 160), "\n" + ((char)26).ToString());
                            }
                            i++;
                        } while (i < Convert.ToDouble(smsMessage.Length) / 160);
                }
            
            return true;
        }
        /// <summary>
        /// Metoda pro provední telefonního hovoru.
        /// </summary>
        /// <param name="phoneNumber">Telkefonní číslo.</param>
        /// <param name="approve">Zda kontrolovat že volání bylo uskutečněno.</param>
        /// <returns>true/false - volání bylo provedeno nebo ne.</returns>
        public bool RingThePhone(string phoneNumber, bool approve)
        {
            long val;
            // Only numbers made of digits alone are dialled; a leading "+" parses too, but then
            // the length rules below add no prefix.
            if (!String.IsNullOrEmpty(phoneNumber) && Int64.TryParse(phoneNumber, out val))
            {
                if (phoneNumber.Length == 9)    phoneNumber = "+420" + phoneNumber;
                if (phoneNumber.Length == 12)   phoneNumber = "+" + phoneNumber;
                if (approve)
                {
                    // The trailing ";" in ATD makes it a voice call. After it is accepted the call
                    // rings for 10 seconds before the result is checked.
                    if (this.SendCommand("ATD" + phoneNumber + ";", new string[2] { "OK", "NO ANSWER" }))
                    {
                        System.Threading.Thread.Sleep(10000);
                        switch (this.GetCallAnswer())
                        {
                            case CallAnswerEnum.BUSY:
                                return false;
                            case CallAnswerEnum.NO_ANSWER:
                                // Having nobody answer counts as success for an alert call, as
                                // long as the hang-up is confirmed.
                                if (this.SendCommand("ATH", new string[] { "OK" })) return true;
                                break;
                            case CallAnswerEnum.NO_CARRIER:
                                return false;
                            case CallAnswerEnum.NO_DIALTONE:
                                return false;
                            case CallAnswerEnum.NONE:
                                if (this.SendCommand("ATH", new string[] { "OK" })) return true;
                                break;

                        }
                    }
                }
                else
                {
                    // Without approve the call result is not checked: it always rings for 10
                    // seconds, hangs up and returns true for any valid number.
                    this.SendCommand("ATD" + phoneNumber + ";", new string[5] { "OK", "NO ANSWER", "BUSY", "NO CARRIER", "NO DIALTONE" });
                    System.Threading.Thread.Sleep(10000);
                    this.SendCommand("ATH", new string[1] { "OK" });
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Metoda pro zjištění informací o Gatewayi
        /// </summary>
        /// <returns>[0]výrobce. [1]název modelu [2]verze HW [3]SN</returns>
        public string[] GetGatewayInformation()
        {
            string[] values = new string[4] { string.Empty, string.Empty, string.Empty, string.Empty }; 
            this.SendCommand("AT+CGMI");
            // Each value is an empty string when no matching answer arrives within the
            // GetParameter retries.
            values[0] = this.GetParameter("AT+CGMI", new string[1] { "OK" });
            this.SendCommand("AT+CGMM");
            values[1] = this.GetParameter("AT+CGMM", new string[1] { "OK" });
            this.SendCommand("AT+CGMR");
            values[2] = this.GetParameter("AT+CGMR", new string[1] { "OK" });
            this.SendCommand("AT+CGSN");
            values[3] = this.GetParameter("AT+CGSN", new string[1] { "OK" });

            return values;
        }
        /// <summary>
        /// Metoda pro zjištění síly signálu v dBm.
        /// </summary>
        /// <returns>Síla signálu v dBM (A, B, ...).</returns>
        public int GetSignalStatus()
        {
            this.SendCommand("AT+CSQ");
            int startPos = -113;
            string value = this.GetParameter("AT+CSQ", new string[1] { "OK" }).Replace("+CSQ:", " ");
            value = value.Trim(new char[1] { ' ' });
            // The first CSQ value is converted as -113 + 2 * value, so 20 gives -73 dBm; an empty
            // or malformed reply makes int.Parse throw.
            return startPos + int.Parse(value.Split(new char[1] { ',' })[0]) * 2;
        }
        /// <summary>
        /// Metoda pro zjištění stavu baterie.
        /// </summary>
        /// <returns>Stav baterie v procentech (A, B, ...).</returns>
        public int GetBatteryStatus()
        {
            this.SendCommand("AT+CBC");
            string value = this.GetParameter("AT+CBC", new string[1] { "OK" }).Replace("+CBC", " ");
            value = value.Trim(new char[1] { ' ' });
            // The second comma-separated field of the +CBC reply is returned as the charge;
            // without at least two fields this throws.
            return int.Parse(value.Split(new char[1] { ',' })[1]);
        }
        /// <summary>
        /// Metoda pro zjištění stvu napájení.
        /// </summary>
        /// <returns>true = napájeno, false = napájeno z akumulátoru</returns>
        public bool GetPowerStatus()
        {
            this.SendCommand("AT+CBC");
            string value = this.GetParameter("AT+CBC", new string[1] { "OK" }).Replace("+CBC:", " ");
            value = value.Trim(new char[1] { ' ' });
            string powerState = value.Split(new char[1] { ',' })[0];
            // The first +CBC field equal to "1" is read as external power; any other value, or no
            // reply, returns false.
            if (powerState.Trim(new char[1] { ' ' }) == "1")
                return true;
            else
                return false;
        }
        /// <summary>
        /// Metoda pro ověření zda je port připojen a modem je v režimu AT.
        /// </summary>
        /// <returns>true = OK, false = error.</returns>
        public bool TestCommunication()
        {
            if (this.SendCommand("AT", new string[1] { "OK" })) 
            {
                 return true;
                
            }
            else return false;
        }
        /// <summary>
        /// Metoda pro zjištění parametru odpovědi na komandu.
        /// </summary>
        /// <param name="command">AT komanda.</param>
        /// <param name="successAnswer">Odpověd na komandu.</param>
        /// <returns>parametr odpovědi.</returns>
        private string GetParameter(string command, string[] successAnswer)
        {
            int tryFind = 10;
            do
            {
                lock (queueReceive)
                if (queueReceive.Count > 0)
                    for (int i = 0; i < queueReceive.Count; i++)
                    {
                        if (queueReceive.Count > 0)
                        {
                            ReceiveCommand tempCommand = this.queueReceive.Dequeue();
                            if (command.ToUpper() == tempCommand.command.ToUpper())
                            {
                                foreach (string c in successAnswer)
                                {
                                    // The received answer is upper-cased but the expected answers
                                    // are not, so they must be given in upper case.
                                    if (c == tempCommand.answer.ToUpper()) return tempCommand.parameter;
                                }
                            }
                            else queueReceive.Enqueue(tempCommand);
                        }
                    }
                System.Threading.Thread.Sleep(500);
                tryFind--;
            } while (tryFind >= 0);
            return string.Empty;
        }
        /// <summary>
        /// Metoda pro zlištění zda je odpověď na komandu došla do fronty přijatých komandy.
        /// </summary>
        /// <param name="command">AT komanda.</param>
        /// <returns>true/false - odpověď byla přijata/nebyla přijata.</returns>
        private bool IsAnswerReceived(string command)
        {
            lock (queueReceive)
            if(queueReceive.Count > 0)
                for (int i=0; i < queueReceive.Count; i++)
                {
                    if (queueReceive.Count > 0)
                    {
                        ReceiveCommand tempCommand = this.queueReceive.Dequeue();
                        if (command.Replace(" ",string.Empty) == tempCommand.answer.Replace(" ",string.Empty)) return true;
                        else queueReceive.Enqueue(tempCommand);
                    }
                }
            return false;

        }
        /// <summary>
        /// Metoda pro ověření stavu odpovědi na odeslanou komandu.
        /// </summary>
        /// <param name="command">AT komanda.</param>
        /// <param name="successAnswer">Odpovědi na komandu.</param>
        /// <returns>Návratový stav odpovědi.</returns>
        private FindCommandEnum FindCommandAnswer(string command, string[] successAnswer)
        {
            int tryFind = 10;
            do
            {
                lock (queueReceive)
                if (queueReceive.Count > 0)
                    for (int i = 0; i < queueReceive.Count; i++)
                    {
                        if (queueReceive.Count > 0)
                        {
                            ReceiveCommand tempCommand = this.queueReceive.Dequeue();
                            if (tempCommand.command != null)
                            {
                                if (command.ToUpper() == tempCommand.command.ToUpper())
                                {
                                    foreach (string c in successAnswer)
                                    {
                                        if (c == tempCommand.answer.ToUpper()) return FindCommandEnum.SuccessCommand;
                                    }
                                    return FindCommandEnum.ErrorCommand;
                                }
                            }
                            queueReceive.Enqueue(tempCommand);
                        }
                    }
                tryFind--;
                System.Threading.Thread.Sleep(200);
            } while (tryFind >= 0);
            return FindCommandEnum.NotFound; 
        }
        /// <summary>
        /// Looks for a call result in two rounds 500 ms apart; unrelated entries are put back. When
        /// none is found it returns NONE, which RingThePhone treats like no answer.
        /// </summary>
        private CallAnswerEnum GetCallAnswer()
        {
            int tryFind = 1;
            do
            {
                lock (queueReceive)
                if (queueReceive.Count > 0)
                    for (int i = 0; i < queueReceive.Count; i++)
                    {
                        if (queueReceive.Count > 0)
                        {
                            ReceiveCommand tempCommand = this.queueReceive.Dequeue();
                            if (tempCommand.answer != null)
                            {
                                switch (tempCommand.answer.Trim(new char[1] { ' ' }))
                                {
                                    case "BUSY":
                                        return CallAnswerEnum.BUSY;
                                    case "NO ANSWER" :
                                        return CallAnswerEnum.NO_ANSWER;
                                    case "NO CARRIER":
                                        return CallAnswerEnum.NO_CARRIER;
                                    case "NO DIALTONE":
                                        return CallAnswerEnum.NO_DIALTONE;
                                }
                            }
                            queueReceive.Enqueue(tempCommand);
                        }
                    }
                tryFind--;
                System.Threading.Thread.Sleep(500);
            } while (tryFind >= 0);
            return CallAnswerEnum.NONE;
        }

        #endregion
    }

}
