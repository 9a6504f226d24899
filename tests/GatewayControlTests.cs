extern alias common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GatewayCommon;
using Stubs;
using Xunit;

// ServerControl's subscribers and the modem stand-ins are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GatewayTests
{
    internal static class Poll
    {
        /// <summary>
        /// Waits up to 15 seconds for the condition; returns whether it came true.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            // 150 tries 100 ms apart make the 15 seconds, and the loop stops as soon as the
            // condition holds.
            for (int i = 0; i < 150 && !condition(); i++)
                Thread.Sleep(100);
            // The condition is checked once more, so one that came true during the last sleep
            // still counts.
            return condition();
        }
    }

    public class GatewayControlTests
    {
        [Fact]
        public void OpenPresetsTheModem()
        {
            GsmModem modem = new GsmModem("COM1");
            using (GatewayControl gateway = new GatewayControl("COM1"))
            {
                Assert.True(gateway.IsAlive);
                Assert.True(Poll.Until(() => modem.Received.Length == 5));
                Assert.Equal(new[] { "AT", "AT+CNMI=1,2,0,0,0", "AT+CLIP=1", "AT+CMGF=1", "AT+CPIN?" }, modem.Received);
            }
            // Disposing the gateway must close the port, which is what clears the modem's
            // connection.
            Assert.False(modem.IsConnected);
        }

        [Fact]
        public void OpenTakesAnOpenPortAndIsDeadWithoutModem()
        {
            GsmModem modem = new GsmModem("COM10");
            common::System.IO.Ports.SerialPort port = new common::System.IO.Ports.SerialPort();
            port.PortName = "COM10";
            port.Open();
            // The port was already opened by the test, and the gateway must work over it as given.
            using (GatewayControl gateway = new GatewayControl(port))
                Assert.True(gateway.TestCommunication());
            using (GatewayControl gateway = new GatewayControl("COM12"))
                Assert.False(gateway.IsAlive);
        }

        [Fact]
        public void AnswersTestIdentitySignalBatteryAndPower()
        {
            GsmModem modem = new GsmModem("COM2");
            modem.Manufacturer = "ACME";
            modem.SignalQuality = 20;
            modem.BatteryChargeLevel = 80;
            using (GatewayControl gateway = new GatewayControl("COM2"))
            {
                Assert.True(gateway.TestCommunication());
                Assert.Equal(new[] { "ACME", modem.Model, modem.Revision, modem.SerialNumber }, gateway.GetGatewayInformation());
                // An rssi of 20 maps to -113 + 2 × 20 = -73 dBm.
                Assert.Equal(-73, gateway.GetSignalStatus());
                Assert.Equal(80, gateway.GetBatteryStatus());
                Assert.True(gateway.GetPowerStatus());
                // A bcs of 1 means external power and 0 means battery. The flip is seen on the
                // next call, so the status is queried afresh each time.
                modem.BatteryChargeStatus = 0;
                Assert.False(gateway.GetPowerStatus());
            }
        }

        [Fact]
        public async Task SendsSmsInPartsOf160WithTheNumberPrefixed()
        {
            GsmModem modem = new GsmModem("COM3");
            // 350 characters cut at 160 give parts of 160, 160 and 30; with the second message the
            // outbox ends with four entries.
            string text = new string('a', 160) + new string('b', 160) + new string('c', 30);
            using (GatewayControl gateway = new GatewayControl("COM3"))
            {
                // Sending runs on a task raced against 30 seconds, so a hang fails the test
                // instead of blocking it.
                Task<bool> sending = Task.Run(() => gateway.SendSMS("777123456", text, false) && gateway.SendSMS("420777123457", "Second", true));
                Assert.Same(sending, await Task.WhenAny(sending, Task.Delay(30000)));
                Assert.True(await sending);
                Assert.True(Poll.Until(() => modem.Outbox.Length == 4));
                modem.SignalQuality = 99;
                Assert.False(gateway.SendSMS("777123456", "No network", true));
            }
            // 777123456 sent with false and 420777123457 sent with true both reach the modem in
            // the same +420 form.
            Assert.Equal(new[] { "+420777123456", "+420777123456", "+420777123456", "+420777123457" }, modem.Outbox.Select(sms => sms.Key));
            Assert.Equal(new[] { text.Substring(0, 160), text.Substring(160, 160), text.Substring(320), "Second" }, modem.Outbox.Select(sms => sms.Value));
        }

        [Fact]
        public void RingsOnlyANumericNumberAndHangsUp()
        {
            GsmModem modem = new GsmModem("COM4");
            using (GatewayControl gateway = new GatewayControl("COM4"))
            {
                // Dialled holds one number at the end, so the number with a letter was refused
                // before any ATD reached the modem.
                Assert.False(gateway.RingThePhone("77712345x", false));
                Assert.True(gateway.RingThePhone("777123456", false));
                // ATH is the hang-up that follows the dial.
                Assert.True(Poll.Until(() => modem.Received.Contains("ATH")));
            }
            Assert.Equal(new[] { "+420777123456" }, modem.Dialled);
        }

        [Fact]
        public void EntersThePinAndThenAnswersAndRings()
        {
            GsmModem modem = new GsmModem("COM5");
            modem.Pin = "1234";
            using (GatewayControl gateway = new GatewayControl("COM5"))
            {
                gateway.SetPin += () => "1234";
                Assert.True(Poll.Until(() => modem.Received.Contains("AT+CPIN=\"1234\"")));
                Assert.True(gateway.TestCommunication());
                Assert.True(gateway.RingThePhone("777123456", true));
            }
            Assert.Equal(new[] { "+420777123456" }, modem.Dialled);
        }

        [Fact]
        public void ReportsIncomingSmsAndCallAndHangsUpTheCall()
        {
            GsmModem modem = new GsmModem("COM6");
            List<string> events = new List<string>();
            using (GatewayControl gateway = new GatewayControl("COM6"))
            {
                gateway.IncommingMessage += (phone, message, date) => events.Add(phone + ": " + message);
                gateway.IncommingCall += (phone, date) => events.Add("call " + phone);
                modem.DeliverSms("+420777123456", "Hello, gateway");
                modem.Call("+420777123457");
                // Both notifications arrive as separate reads and must be reported in the order
                // delivered.
                Assert.True(Poll.Until(() => events.Count == 2));
                // A notification split across two reads of the port.
                modem.Unsolicited("\r\n+CMT: \"+420777123458\",,\"26/12/14,06:00:00+00\"\r\nSplit ");
                modem.Unsolicited("message\r\n");
                // The call notification is also cut, this time in the middle of the +CLIP tag, and
                // must still be reassembled.
                modem.Unsolicited("\r\nRING\r\n\r\n+CL");
                modem.Unsolicited("IP: \"+420777123459\",145,\"\",,\"\",0\r\n");
                Assert.True(Poll.Until(() => events.Count == 4));
            }
            // An incoming call is answered with ATH, hanging it up.
            Assert.Contains("ATH", modem.Received);
            Assert.Equal(new[] { "+420777123456: Hello, gateway", "call +420777123457", "+420777123458: Split message", "call +420777123459" }, events);
        }

        [Fact]
        public void PowerDownReportsTheGatewayDead()
        {
            GsmModem modem = new GsmModem("COM7");
            using (GatewayControl gateway = new GatewayControl("COM7"))
            {
                List<bool> states = new List<bool>();
                gateway.StatusChange += alive => states.Add(alive);
                // NORMAL POWER DOWN comes unsolicited, and StatusChange must fire exactly once
                // with false.
                modem.PowerDown();
                Assert.True(Poll.Until(() => !gateway.IsAlive));
                Assert.Equal(new[] { false }, states);
            }
        }

        [Fact]
        public void SendCommandRaisesCommandSendAndCommandReceive()
        {
            GsmModem modem = new GsmModem("COM8");
            using (GatewayControl gateway = new GatewayControl("COM8"))
            {
                List<string> sent = new List<string>(), received = new List<string>();
                gateway.CommandSend += (command, date) => sent.Add(command);
                gateway.CommandReceive += (command, answer, parameters, date) => received.Add(command + "|" + answer + "|" + parameters);
                Assert.True(gateway.SendCommand("AT+CSQ", new[] { "OK" }));
                // CommandSend reports the command with the carriage return that ends it.
                Assert.Contains("AT+CSQ\r", sent);
                // The answer is the expected OK, and the parameters are the line between the echo
                // and OK.
                Assert.Equal(new[] { "AT+CSQ|OK|+CSQ: 20,0" }, received);
                Assert.False(gateway.SendCommand("AT+CFUN=1", new[] { "OK" }));
            }
        }

        [Fact]
        public void DeviceReportsABusyPort()
        {
            GsmModem modem = new GsmModem("COM9");
            using (DeviceControl first = new DeviceControl("COM9"))
            using (DeviceControl second = new DeviceControl("COM9"))
            {
                string error = null;
                second.Error += (message, exception) => error = message;
                // The modem already holds the first device's port, so Connect throws
                // UnauthorizedAccessException. The second device must report that through Error as
                // "Device is busy" and stay not alive.
                second.Open();
                Assert.True(first.IsAlive);
                Assert.False(second.IsAlive);
                Assert.Equal("Device is busy", error);
            }
        }
    }
}
