/*
 * Provides what the bridge tests run against. Till supplies logged-in drivers from the factory and
 * sale helpers that cancel from the test thread. StandIns<T> pairs a terminal with the
 * InformationHost it is constructed against: it creates the host first, passes it to the create
 * delegate, and disposes the terminal before the host. SpireStandIns adds Driver and LoggedIn,
 * which aim a new driver at the fixture terminal's port.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Callevan.Pos.Bridge;
using TerminalStandIns;
using Xunit;

namespace Callevan.Pos.Bridge.Tests
{
    internal static class Till
    {
        public static TerminalBase Simulator()
        {
            // TerminalFactory.Create(0) gives the driver this helper returns, and SharedLogin must
            // pass before it is handed back.
            var terminal = TerminalFactory.Create(0);
            Assert.True(terminal.SharedLogin());
            return terminal;
        }

        /// <summary>Starts a sale and cancels it from this thread once the terminal asks for the card.</summary>
        public static Task<TransactionResult> CancelledSale(TerminalBase terminal)
        {
            // The event is set from the StatusUpdate handler while the sale runs on a pool thread,
            // which lets this thread wait for the card prompt.
            var insertCard = new ManualResetEventSlim();
            terminal.StatusUpdate += (s, e) => { if (e.Status == TransactionStatus.InsertCard) insertCard.Set(); };
            var sale = Task.Run(() => terminal.StartTransaction(TransactionType.Sale, 1000));
            // The wait allows up to 30 seconds, so Cancel is only issued once the sale is known to
            // be waiting for the card.
            Assert.True(insertCard.Wait(30000));
            terminal.Cancel();
            // The task is returned unawaited, so the caller reads whatever result the cancelled
            // sale ends with.
            return sale;
        }

        /// <summary>Runs a sale, cancelling it from this thread if it has not ended within ten seconds.</summary>
        public static TransactionResult BoundedSale(TerminalBase terminal, int amount)
        {
            var sale = Task.Run(() => terminal.StartTransaction(TransactionType.Sale, amount));
            // If the sale has not ended within 10 seconds Cancel is called, and Result then blocks
            // until the sale returns, whether it finished or was cancelled.
            if (!sale.Wait(10000))
            {
                terminal.Cancel();
            }
            return sale.Result;
        }
    }

    /// <summary>A terminal stand-in and the information host it hands its transactions to, on free ports.</summary>
    public abstract class StandIns<T> : IDisposable where T : IDisposable
    {
        /// <summary>
        /// Port 0 lets the host bind a free port. The property initialiser runs before the
        /// constructor body, so the host already exists when create receives it.
        /// </summary>
        public InformationHost InformationHost { get; } = new InformationHost(0);
        public T Terminal { get; }

        protected StandIns(Func<InformationHost, T> create)
        {
            Terminal = create(InformationHost);
        }

        public void Dispose()
        {
            Terminal.Dispose();
            InformationHost.Dispose();
        }
    }

    public sealed class PaxStandIns : StandIns<PaxTerminal>
    {
        public PaxStandIns() : base(host => new PaxTerminal(host, 0)) { }
    }

    public sealed class KineticStandIns : StandIns<KineticTerminal>
    {
        public KineticStandIns() : base(host => new KineticTerminal(host, 0)) { }
    }

    public sealed class SpireStandIns : StandIns<SpireTerminal>
    {
        public SpireStandIns() : base(host => new SpireTerminal(host, 0)) { }

        public TerminalBase Driver()
        {
            // Create(22000) gives a driver that is then pointed at this fixture's SpireTerminal on
            // localhost; it is returned before Connect is called.
            var terminal = TerminalFactory.Create(22000);
            terminal.TerminalConfiguration.Hostname = "localhost";
            terminal.TerminalConfiguration.Port = Terminal.Port;
            return terminal;
        }

        public TerminalBase LoggedIn()
        {
            var terminal = Driver();
            Assert.True(terminal.SharedLogin());
            return terminal;
        }
    }
}
