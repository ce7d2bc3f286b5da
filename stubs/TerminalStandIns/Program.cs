// Starts every stand-in on its default port on loopback and runs until stopped (Ctrl+C).
using System;
using System.Threading;

namespace TerminalStandIns
{
    public static class Program
    {
        public static void Main()
        {
            using var informationHost = new InformationHost();
            Console.WriteLine($"Callevan information host stand-in: 127.0.0.1:{informationHost.Port}, API key {informationHost.ApiKey}");

            using var pax = new PaxTerminal(informationHost);
            Console.WriteLine($"PAX POSitive WebLink stand-in: https://localhost:{pax.Port}, pairing device id {pax.PairingDeviceId}, pairing code {pax.PairingCode}");

            Console.WriteLine("Running; Ctrl+C stops.");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }
    }
}
