using System;
using System.Threading;
using GatewayAPI;
using Stubs;

namespace GatewayExample
{
    /// <summary>
    /// Starts the gateway server on the modem stand-in at COM11 with a SIM whose PIN is the first
    /// argument, connects a client, sends the SMS given by the other arguments, rings that number,
    /// and shows an incoming SMS and call pushed back to the client.
    /// Usage: dotnet run --project example -- &lt;pin&gt; &lt;number&gt; &lt;text&gt;
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: dotnet run --project example -- <pin> <number> <text>");
                return;
            }
            string pin = args[0], number = args[1], text = string.Join(" ", args, 2, args.Length - 2);
            GsmModem modem = new GsmModem("COM11");
            modem.Pin = pin;

            using (GatewayServerAPI server = new GatewayServerAPI(pin))
            using (GatewayClientAPI client = new GatewayClientAPI())
            {
                Console.WriteLine("Server alive: " + server.IsAlive);
                client.NewMessage += (message, phone, time) => Console.WriteLine("Client got SMS from " + phone + ": " + message);
                client.NewCall += (phone, time) => Console.WriteLine("Client got a call from " + phone);

                Console.WriteLine("Test: " + client.Test());
                Console.WriteLine("Gateway: " + string.Join(", ", client.GetGatewayInformation() ?? new string[0]));
                Console.WriteLine("Signal: " + client.GetSignalStatus() + " dBm");
                Console.WriteLine("SendSMS: " + client.SendSMS(number, text));
                Console.WriteLine("RingThePhone: " + client.RingThePhone(number));
                foreach (var sms in modem.Outbox)
                    Console.WriteLine("Modem sent to " + sms.Key + ": " + sms.Value);
                foreach (string dialled in modem.Dialled)
                    Console.WriteLine("Modem dialled " + dialled);

                modem.DeliverSms(number, "Re: " + text);
                Thread.Sleep(1000);
                modem.Call(number);
                Thread.Sleep(1000);
            }
            Console.WriteLine("Closed.");
        }
    }
}
