using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Callevan.Pos.Bridge;
using TerminalStandIns;
using Xunit;

namespace Callevan.Pos.Bridge.Tests
{
    public class KineticSmartTests : IClassFixture<KineticStandIns>
    {
        private readonly KineticTerminal _kinetic;

        public KineticSmartTests(KineticStandIns standIns)
        {
            _kinetic = standIns.Terminal;
        }

        private TerminalBase Driver(string hostname = "localhost")
        {
            var terminal = TerminalFactory.Create(44443);
            terminal.TerminalConfiguration.Hostname = hostname;
            terminal.TerminalConfiguration.Port = _kinetic.Port;
            // Password comes first, then username, joined by two bars. The refusal test later
            // overrides only Password, and that is enough for the login to be refused.
            terminal.TerminalConfiguration.Credentials = _kinetic.Password + "||" + _kinetic.Username;
            terminal.TerminalConfiguration.PollFrequency = 50;
            return terminal;
        }

        private TerminalBase LoggedIn()
        {
            var terminal = Driver();
            Assert.True(terminal.SharedLogin());
            return terminal;
        }

        [Fact]
        public void LogsInWithItsCredentials()
        {
            var terminal = LoggedIn();
            Assert.Equal("3.2.1", terminal.TerminalVersion);
            Assert.Equal(TriState.True, terminal.TerminalCapabilities.HasReceiptPrinter);
            Assert.Null(terminal.LastError);    // all settings updated
            Assert.True(terminal.Logout());
            terminal.Close();
            Assert.False(terminal.IsConnected);

            var refused = Driver();
            // Connect still succeeds with the wrong password, so the refusal comes from Login
            // alone and carries the terminal's message.
            refused.TerminalConfiguration.Password = "wrong";
            Assert.True(refused.Connect());
            Assert.False(refused.Login());
            Assert.Equal("Invalid username or password", refused.LastError.Message);
        }

        [Fact]
        public void PreferIpAddressConnectsByAddress()
        {
            var terminal = Driver("127.0.0.1");
            // Hostname is a literal loopback address here, and the shared login must still succeed
            // with PreferIpAddress set.
            terminal.TerminalConfiguration.HostnamePreference = HostnamePreference.PreferIpAddress;
            Assert.True(terminal.SharedLogin());
        }

        [Fact]
        public void SaleAndRefundAreAuthorised()
        {
            var terminal = LoggedIn();
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Logging is turned on after login, into a directory with a random name, so the file
            // read below can only come from this run.
            terminal.TerminalConfiguration.EnableDebugLogging = true;
            terminal.TerminalConfiguration.DebugLogPath = path;
            var statuses = new List<TransactionStatus>();
            var states = new List<TerminalState>();
            // Each status event also records the terminal state at that moment. This lets the test
            // see Busy at the first status and Idle once the sale has returned.
            terminal.StatusUpdate += (s, e) => { statuses.Add(e.Status); states.Add(terminal.TerminalState); };

            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 1000));
            // All four statuses must arrive in exactly this order, with nothing else between them.
            Assert.Equal(new[] { TransactionStatus.InsertCard, TransactionStatus.CardAccepted, TransactionStatus.Authorising, TransactionStatus.DisplayOnly }, statuses);
            Assert.Equal(TerminalState.Busy, states[0]);
            Assert.Equal(TerminalState.Idle, terminal.TerminalState);
            var detail = terminal.TransactionDetail;
            Assert.Equal("4400987", detail.MerchantId);
            Assert.Equal("22180077", detail.TerminalId);
            Assert.Equal("826", detail.CurrencyCode);
            Assert.NotEqual(0, detail.ReceiptNumber);
            Assert.Matches("^[0-9]{6}$", detail.AuthorisationCode);
            Assert.Equal("541333******4111", detail.CardNumber);
            Assert.Equal(CardType.MastercardDebit, detail.CardType);
            Assert.Equal(CardInputMethod.Chip, detail.CardInputMethod);
            Assert.Equal("2812", detail.ExpiryDate);
            // The log file sits under the chosen directory, and its name is built from the local
            // date in yyyyMMdd form.
            var log = File.ReadAllText(Path.Combine(path, $"CallevanBridge_{DateTime.Now:yyyyMMdd}.log"));
            // The card verification field must appear in the logged request only as an empty
            // string, never with the value the next line looks for.
            Assert.Contains("\"card_verification_value\":\"\"", log);
            Assert.DoesNotContain("\"card_verification_value\":\"737\"", log);

            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Refund, 500));
            // Only the amount changes between these calls: 1000 and 500 are authorised, and 1005
            // is declined.
            Assert.Equal(TransactionResult.Declined, terminal.StartTransaction(TransactionType.Sale, 1005));

            // A reply the till can't read ends the sale in error, not in endless polling
            Assert.Equal(TransactionResult.Error, Till.BoundedSale(terminal, 1006));
            // The failure is wrapped: LastError carries an InvalidOperationException as its inner
            // exception.
            Assert.IsType<InvalidOperationException>(terminal.LastError.InnerException);
            // Removes the random log directory together with its file.
            Directory.Delete(path, true);
        }

        [Fact]
        public void FollowUpTransactionIsFollowed()
        {
            var terminal = LoggedIn();
            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 1009));
            // Assert.Single checks that the sale produced exactly one follow-on uuid and returns
            // it for the next check.
            var followUp = Assert.Single(terminal.TransactionDetail.FollowOnTransactionUuids);
            Assert.NotEqual(terminal.TransactionDetail.TransactionUuid, followUp);
        }

        [Fact]
        public async Task CancelVoidsTheSale()
        {
            var terminal = LoggedIn();
            // The shared helper returns a task, which the test awaits, and the sale must end as
            // Void.
            Assert.Equal(TransactionResult.Void, await Till.CancelledSale(terminal));
        }

        [Fact]
        public void ReconcilesAndDiscovers()
        {
            var terminal = LoggedIn();
            Assert.True(terminal.ReconcileTotals());

            var found = terminal.DiscoverTerminals(2500).Single(t => t.Port == _kinetic.Port);
            Assert.Equal(_kinetic.Name, found.Name);
            Assert.Equal("localhost", found.Hostname);
            Assert.Equal(_kinetic.SerialNumber, found.SerialNumber);
        }
    }
}
