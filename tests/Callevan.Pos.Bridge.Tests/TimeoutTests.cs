/*
 * Checks how drivers raise Timeout and give up when a terminal does not answer. The cases are a
 * SilentTerminal that accepts sockets and never replies, a listener whose connection queue is
 * full, and a PaxTerminal disposed mid-sale. Driver configures each driver with a 300 ms request
 * timeout and 50 ms polling, so failures come quickly. Handlers record each TimeoutEventArgs and,
 * for login, set Continue to limit retries, while the assertions bound the elapsed time and check
 * LastError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Callevan.Pos.Bridge;
using TerminalStandIns;
using Xunit;

namespace Callevan.Pos.Bridge.Tests
{
    /// <summary>A terminal that accepts connections and never answers.</summary>
    internal sealed class SilentTerminal : IDisposable
    {
        /// <summary>
        /// Port 0 makes the listener bind a free loopback port, which is read back through Port.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Socket> _accepted = new List<Socket>();

        public SilentTerminal()
        {
            _listener.Start();
            // A background thread keeps each accepted socket open and unread, so the driver's
            // requests go unanswered. The SocketException catch lets the thread end once accepting
            // fails.
            new Thread(() => { try { while (true) _accepted.Add(_listener.AcceptSocket()); } catch (SocketException) { } }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose()
        {
            // Accepting stops first, and then the sockets taken so far are closed.
            _listener.Stop();
            _accepted.ForEach(s => s.Dispose());
        }
    }

    public class TimeoutTests
    {
        private static TerminalBase Driver(int factoryPort, int port)
        {
            var terminal = TerminalFactory.Create(factoryPort);
            terminal.TerminalConfiguration.Hostname = "localhost";
            terminal.TerminalConfiguration.Port = port;
            // Short timeouts keep each wait small: 300 ms per request and a 50 ms poll interval.
            terminal.TerminalConfiguration.RequestTimeout = 300;
            terminal.TerminalConfiguration.PollFrequency = 50;
            return terminal;
        }

        [Fact]
        public void PaxRaisesTimeoutWhileTheTillWaits()
        {
            // A terminal whose connection queue is full drops the request: Connect gives up after LoginTimeout
            var full = new TcpListener(IPAddress.Loopback, 0);
            // Start(0) sets the backlog to zero, and the client connected below takes up the
            // queue, so the driver's connection is not accepted.
            full.Start(0);
            using (var queued = new TcpClient())
            {
                var port = ((IPEndPoint)full.LocalEndpoint).Port;
                queued.Connect(IPAddress.Loopback, port);
                var terminal = Driver(8080, port);
                terminal.TerminalConfiguration.Hostname = "127.0.0.1";
                terminal.TerminalConfiguration.LoginTimeout = 500;
                var stopwatch = Stopwatch.StartNew();
                Assert.False(terminal.Connect());
                // Connect must give up well within 5 seconds, close to the 500 ms LoginTimeout.
                Assert.True(stopwatch.ElapsedMilliseconds < 5000);
            }
            full.Stop();

            using (var silent = new SilentTerminal())
            {
                var terminal = Driver(8080, silent.Port);
                var counts = new List<int>();
                // Continue stays true for counts 1 and 2 and turns false at 3, so login stops
                // after three timeouts and Login returns false.
                terminal.Timeout += (s, e) => { Assert.Equal(TimeoutEventSource.Login, e.Source); counts.Add(e.Count); e.Continue = e.Count < 3; };
                Assert.True(terminal.Connect());
                Assert.False(terminal.Login());
                Assert.Equal(new[] { 1, 2, 3 }, counts);
                Assert.NotNull(terminal.LastError);
            }

            // A terminal that stops answering while a sale is polled
            using (var informationHost = new InformationHost(0))
            {
                var pax = new PaxTerminal(informationHost, 0);
                var terminal = Driver(8080, pax.Port);
                terminal.TerminalConfiguration.RequestTimeout = 10000;   // a stopped stand-in refuses at once
                var sources = new List<TimeoutEventSource>();
                terminal.Timeout += (s, e) => sources.Add(e.Source);
                // Disposing the PaxTerminal when it asks for the card makes it stop answering
                // while the sale is being polled.
                terminal.StatusUpdate += (s, e) => { if (e.Status == TransactionStatus.InsertCard) pax.Dispose(); };
                // Pairing uses the terminal's own device id and code and comes before logon.
                Assert.True(terminal.Pair(pax.PairingDeviceId, pax.PairingCode));
                Assert.True(terminal.SharedLogin());
                Assert.Equal(TransactionResult.Error, terminal.StartTransaction(TransactionType.Sale, 1000));
                // The sale must end in Error, with exactly one timeout raised and that one from
                // Transaction.
                Assert.Equal(new[] { TimeoutEventSource.Transaction }, sources);
            }
        }

        [Fact]
        public void KineticRaisesTimeoutOnConnect()
        {
            using (var silent = new SilentTerminal())
            {
                var terminal = Driver(44443, silent.Port);
                var timeouts = new List<TimeoutEventArgs>();
                terminal.Timeout += (s, e) => timeouts.Add(e);
                // Connecting to a SilentTerminal must raise exactly one Connect timeout that
                // lasted at least the 300 ms RequestTimeout.
                Assert.False(terminal.Connect());
                var timeout = Assert.Single(timeouts);
                Assert.Equal(TimeoutEventSource.Connect, timeout.Source);
                Assert.True(timeout.TotalDuration >= TimeSpan.FromMilliseconds(300));

                // With no Timeout handler attached, Connect must still fail within 2 seconds, and
                // LastError must wrap a TaskCanceledException.
                var unhandled = Driver(44443, silent.Port);
                var stopwatch = Stopwatch.StartNew();
                Assert.False(unhandled.Connect());
                Assert.True(stopwatch.ElapsedMilliseconds < 2000);
                Assert.IsType<TaskCanceledException>(unhandled.LastError.InnerException);
            }
        }
    }
}
