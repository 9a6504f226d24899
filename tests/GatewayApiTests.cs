using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using GatewayAPI;
using Stubs;
using Xunit;

namespace GatewayTests
{
    public class GatewayApiTests
    {
        [Fact]
        public void ClientConnectsQueriesAndDisconnects()
        {
            GsmModem modem = new GsmModem("COM11");
            List<int> counts = new List<int>();
            // One handler serves both events, so counts records the client count at each connect
            // and disconnect, in order: the expected [1, 0] means one client while connected and
            // none after it left.
            GatewayServerOnlineHandler count = clients => counts.Add(clients);
            ServerControl.ClientConnected += count;
            ServerControl.ClientDisconnected += count;
            try
            {
                using (GatewayServerAPI server = new GatewayServerAPI())
                {
                    Assert.True(server.IsAlive);
                    using (GatewayClientAPI client = new GatewayClientAPI())
                    {
                        Assert.True(client.IsConnected);
                        Assert.True(client.Test());
                        Assert.Equal(new[] { modem.Manufacturer, modem.Model, modem.Revision, modem.SerialNumber }, client.GetGatewayInformation());
                        Assert.Equal(-73, client.GetSignalStatus());
                    }
                    // The disconnect may be reported after Dispose returns, so the test waits for
                    // the second count before the server is disposed.
                    Assert.True(Poll.Until(() => counts.Count == 2));
                }
                Assert.Equal(new[] { 1, 0 }, counts);
            }
            finally
            {
                ServerControl.ClientConnected -= count;
                ServerControl.ClientDisconnected -= count;
            }
        }

        [Fact]
        public void ClientSendsSmsAndRings()
        {
            GsmModem modem = new GsmModem("COM11");
            List<string> outgoing = new List<string>();
            // These handlers see the number exactly as the client passed it, without any prefix.
            GatewayMessageHandler message = (text, phone, time) => outgoing.Add(phone + ": " + text);
            GatewayCallHandler call = (phone, time) => outgoing.Add("call " + phone);
            ServerControl.OutgoingMessage += message;
            ServerControl.OutgoingCall += call;
            try
            {
                using (GatewayServerAPI server = new GatewayServerAPI())
                {
                    using (GatewayClientAPI client = new GatewayClientAPI())
                    {
                        Assert.True(client.SendSMS("777123456", "Instance"));
                        Assert.True(client.RingThePhone("777123456"));
                    }
                    // The static overloads name the server's host and port themselves and need no
                    // client instance.
                    Assert.True(GatewayClientAPI.SendSMS("localhost", "9080", "777123457", "Static"));
                    Assert.True(GatewayClientAPI.RingThePhone("localhost", "9080", "777123457"));
                }
            }
            finally
            {
                ServerControl.OutgoingMessage -= message;
                ServerControl.OutgoingCall -= call;
            }
            Assert.Equal(new[] { "777123456: Instance", "call 777123456", "777123457: Static", "call 777123457" }, outgoing);
            // The modem sees each number with +420 in front: 777123456 reaches AT+CMGS and ATD as
            // +420777123456, while ServerControl above saw it unchanged.
            Assert.Equal(new[] { "+420777123456: Instance", "+420777123457: Static" }, modem.Outbox.Select(sms => sms.Key + ": " + sms.Value));
            Assert.Equal(new[] { "+420777123456", "+420777123457" }, modem.Dialled);
        }

        [Fact]
        public void IncomingSmsAndCallArePushedToTheClient()
        {
            GsmModem modem = new GsmModem("COM11");
            List<string> server = new List<string>(), client = new List<string>();
            GatewayMessageHandler message = (text, phone, time) => server.Add(phone + ": " + text);
            GatewayCallHandler call = (phone, time) => server.Add("call " + phone);
            ServerControl.IncommingMessage += message;
            ServerControl.IncommingCall += call;
            try
            {
                using (new GatewayServerAPI())
                using (DuplexChannelFactory<IServerMethods> gone = new DuplexChannelFactory<IServerMethods>(new GatewayClientCallbackAPI(),
                    new NetTcpBinding(), new EndpointAddress("net.tcp://localhost:9080/GatewayCommunication")))
                using (GatewayClientAPI gatewayClient = new GatewayClientAPI())
                {
                    // A client that went away without unsubscribing must not keep the others from being told.
                    gone.CreateChannel().SubscribeCallback(Guid.NewGuid());
                    // Abort drops the connection without unsubscribing, leaving the server holding
                    // a callback it can no longer reach.
                    gone.Abort();
                    gatewayClient.NewMessage += (text, phone, time) => client.Add(phone + ": " + text);
                    gatewayClient.NewCall += (phone, time) => client.Add("call " + phone);
                    Assert.True(gatewayClient.Test());
                    modem.DeliverSms("+420777123456", "Hello");
                    // Each push is awaited before the next is delivered, which fixes the order
                    // that is compared at the end.
                    Assert.True(Poll.Until(() => client.Count == 1));
                    modem.Call("+420777123457");
                    Assert.True(Poll.Until(() => client.Count == 2));
                }
            }
            finally
            {
                ServerControl.IncommingMessage -= message;
                ServerControl.IncommingCall -= call;
            }
            Assert.Equal(new[] { "+420777123456: Hello", "call +420777123457" }, client);
            // Equality with the client's list shows that every push also raised ServerControl's
            // incoming events with the same number and text.
            Assert.Equal(client, server);
        }

        [Fact]
        public void ClientIsClosedWithoutErrorAfterTheServerHasGone()
        {
            GsmModem modem = new GsmModem("COM11");
            GatewayClientAPI client;
            using (new GatewayServerAPI())
            {
                client = new GatewayClientAPI();
                Assert.True(client.Test());
            }
            // The client outlives its server: Dispose must return without throwing and leave
            // IsConnected false.
            client.Dispose();
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void ServerGivesItsPinToTheSimAndClosesTheModem()
        {
            GsmModem modem = new GsmModem("COM11");
            modem.Pin = "1234";
            using (new GatewayServerAPI("1234"))
            {
                Assert.True(GatewayClientAPI.SendSMS("localhost", "9080", "777123456", "Hello"));
                Assert.True(Poll.Until(() => modem.Outbox.Length == 1));
            }
            // IsConnected turns false only when the port's Close calls Disconnect, so this shows
            // that disposing the server closed the serial port.
            Assert.False(modem.IsConnected);
            Assert.Equal(new[] { "+420777123456: Hello" }, modem.Outbox.Select(sms => sms.Key + ": " + sms.Value));
        }
    }
}
