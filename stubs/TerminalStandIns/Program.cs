// Starts every stand-in on its default port on loopback and runs until stopped (Ctrl+C or SIGTERM).
using System;
using System.Runtime.InteropServices;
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

            using var kinetic = new KineticTerminal(informationHost);
            Console.WriteLine($"Kinetic Smart stand-in: https://localhost:{kinetic.Port}, credentials {kinetic.Password}||{kinetic.Username}, announcing to UDP 127.0.0.1:{KineticTerminal.DiscoveryPort}");

            using var spire = new SpireTerminal(informationHost);
            Console.WriteLine($"Spire SPx stand-in: localhost:{spire.Port}, password {spire.Password}");

            Console.WriteLine("Running; Ctrl+C or SIGTERM stops.");
            var stop = new ManualResetEventSlim();
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stop.Set(); });
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.Set(); });
            stop.Wait();
        }
    }
}
