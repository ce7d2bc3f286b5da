/*
 * Checks the factory's port-to-driver mapping and the Simulator driver. For the Simulator, the
 * tests cover login and logout, the debug log, and the transaction outcomes chosen by the amount.
 * They also cover referral and signature answers from the till's event handlers, cashback,
 * cancellation, discovery, reconciliation and firmware update. Most tests start from
 * Till.Simulator(), and the assertions right after it show a driver that is already logged in and
 * idle.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Callevan.Pos.Bridge;
using Callevan.Pos.Bridge.Terminal;
using Xunit;

namespace Callevan.Pos.Bridge.Tests
{
    // Simulator transactions sleep for seconds: each class runs in parallel with the others.
    public class TerminalFactoryTests
    {
        [Fact]
        public void CreatesTheDriverForEachPort()
        {
            // Ports 8080, 44443, 22000 and 0 each map to one driver type. Any other port, such as
            // 1234, throws ArgumentOutOfRangeException.
            Assert.IsType<PaxWebLink>(TerminalFactory.Create(8080));
            Assert.IsType<KineticSmart>(TerminalFactory.Create(44443));
            Assert.IsType<SpireSPx>(TerminalFactory.Create(22000));
            Assert.IsType<Simulator>(TerminalFactory.Create(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => TerminalFactory.Create(1234));
        }
    }

    public class SimulatorLoginTests
    {
        [Fact]
        public void LogsInAndOut()
        {
            // No Connect or Login precedes these checks, because the helper's driver is already
            // logged in.
            var terminal = Till.Simulator();
            Assert.True(terminal.IsLoggedIn);
            Assert.Equal(TerminalState.Idle, terminal.TerminalState);
            Assert.True(terminal.Logout());
            Assert.False(terminal.IsLoggedIn);
            terminal.Close();
            Assert.False(terminal.IsConnected);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var terminal = TerminalFactory.Create(0);
            // Connect still succeeds with this password, so the refusal only shows at Login, with
            // the simulator's own message.
            terminal.TerminalConfiguration.Password = "654321";
            Assert.True(terminal.Connect());
            Assert.False(terminal.Login());
            Assert.Equal("Bad password.", terminal.LastError.Message);
        }

        [Fact]
        public void DebugLogHoldsTheMethodLines()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var terminal = TerminalFactory.Create(0);
            terminal.TerminalConfiguration.EnableDebugLogging = true;
            terminal.TerminalConfiguration.DebugLogPath = path;
            Assert.True(terminal.SharedLogin());
            // Each log line is tagged with its class and method in brackets, followed by the
            // event.
            var log = File.ReadAllText(Path.Combine(path, $"CallevanBridge_{DateTime.Now:yyyyMMdd}.log"));
            Assert.Contains("[Simulator.Connect] Connected", log);
            Assert.Contains("[Simulator.Login] Logged in", log);
            Directory.Delete(path, true);
        }
    }

    public class SimulatorSaleTests
    {
        [Fact]
        public void SaleIsAuthorisedAndDetailed()
        {
            var terminal = Till.Simulator();
            // Only a count is kept, since the test asks for at least three events rather than an
            // exact list.
            var statuses = 0;
            terminal.StatusUpdate += (s, e) => statuses++;
            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 1000));
            var detail = terminal.TransactionDetail;
            Assert.Matches("^[0-9]{6}$", detail.AuthorisationCode);
            Assert.Equal(CardType.Visa, detail.CardType);
            Assert.Equal(CardInputMethod.Keyed, detail.CardInputMethod);
            Assert.Equal("401550xxxxxx0216", detail.CardNumber);
            Assert.NotEqual(0, detail.ReceiptNumber);
            // The cross reference ends with the authorisation code followed by XYZ.
            Assert.EndsWith(detail.AuthorisationCode + "XYZ", detail.CrossReference);
            Assert.True(statuses >= 3);
            Assert.True(terminal.GetPostTransactionDetail());
            // The message is checked on the detail object read before the post-transaction call.
            Assert.Equal("AUTH CODE:" + detail.AuthorisationCode, detail.AuthorisationMessage);
        }

        [Fact]
        public async Task ResultFollowsThePence()
        {
            // Four sales run side by side, each on its own simulator. Task.WhenAll keeps the
            // results in input order, so 1005 gives Declined, 1004 KeepCard, 1012 Void and 1030
            // Error.
            var results = await Task.WhenAll(new[] { 1005, 1004, 1012, 1030 }.Select(amount =>
                Task.Run(() => Till.Simulator().StartTransaction(TransactionType.Sale, amount))));
            Assert.Equal(new[] { TransactionResult.Declined, TransactionResult.KeepCard, TransactionResult.Void, TransactionResult.Error }, results);
        }
    }

    public class SimulatorRefundTests
    {
        [Fact]
        public void RefundNeedsThePassword()
        {
            var terminal = Till.Simulator();
            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Refund, 1000));
            // An authorised refund's code starts with R.
            Assert.StartsWith("R", terminal.TransactionDetail.AuthorisationCode);

            // The password is changed on a driver that is already logged in. The next refund ends
            // as Error, and the bad password message is looked for among AllErrors, not only in
            // LastError.
            terminal.TerminalConfiguration.Password = "111111";
            Assert.Equal(TransactionResult.Error, terminal.StartTransaction(TransactionType.Refund, 1000));
            Assert.Contains(terminal.AllErrors, e => e.Message == "Bad password.");
        }
    }

    public class SimulatorReferralTests
    {
        [Theory]
        [InlineData("654321", TransactionResult.Authorised)]
        [InlineData("", TransactionResult.Declined)]
        public void ReferralIsAnsweredByTheTill(string authorisationCode, TransactionResult expected)
        {
            var terminal = Till.Simulator();
            // The till answers the referral by setting the code. 654321 ends in Authorised, and an
            // empty code in Declined. Either way the detail is marked referred and carries the
            // code given.
            terminal.ProcessReferral += (s, e) => e.AuthorisationCode = authorisationCode;
            Assert.Equal(expected, terminal.StartTransaction(TransactionType.Sale, 1002));
            Assert.True(terminal.TransactionDetail.IsReferred);
            Assert.Equal(authorisationCode, terminal.TransactionDetail.AuthorisationCode);
        }
    }

    public class SimulatorSignatureTests
    {
        [Theory]
        [InlineData(true, TransactionResult.Authorised)]
        [InlineData(false, TransactionResult.Declined)]
        public void SignatureIsConfirmedByTheTill(bool accept, TransactionResult expected)
        {
            var terminal = Till.Simulator();
            // Every other confirmation is allowed, and only the signature answer follows accept.
            terminal.ConfirmationRequest += (s, e) => e.Continue = e.ConfirmationType != ConfirmationType.SignatureOkay || accept;
            // The 3000 sale always asks for a signature. The outcome and IsSignatureOk both follow
            // the till's answer.
            Assert.Equal(expected, terminal.StartTransaction(TransactionType.Sale, 3000));
            Assert.True(terminal.TransactionDetail.IsSignatureRequired);
            Assert.Equal(accept, terminal.TransactionDetail.IsSignatureOk);
        }
    }

    public class SimulatorCashbackAndCancelTests
    {
        [Fact]
        public void CashbackIsAskedForCardsThatSupportIt()
        {
            var terminal = Till.Simulator();
            // The handler asks for 2000. The 1100 sale comes back on a VisaDebit card with that
            // cashback recorded.
            terminal.Cashback += (s, e) => e.Amount = 2000;
            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 1100));
            Assert.Equal(CardType.VisaDebit, terminal.TransactionDetail.CardType);
            Assert.Equal(2000, terminal.TransactionDetail.CashbackAmount);
        }

        [Fact]
        public async Task CancelVoidsTheSale()
        {
            var terminal = Till.Simulator();
            Assert.Equal(TransactionResult.Void, await Till.CancelledSale(terminal));
        }
    }

    public class SimulatorServiceTests
    {
        [Fact]
        public void DiscoversReconcilesAndUpdates()
        {
            var terminal = Till.Simulator();
            // Exactly one terminal is found, and it is named Simulator.
            var found = Assert.Single(terminal.DiscoverTerminals(1000));
            Assert.Equal("Simulator", found.Name);
            Assert.True(terminal.ReconcileTotals());
            Assert.True(terminal.UpdateFirmware());
            // After logout, ReconcileTotals fails with Not Logged In. Logout's own result is not
            // checked.
            terminal.Logout();
            Assert.False(terminal.ReconcileTotals());
            Assert.Equal("Not Logged In", terminal.LastError.Message);
        }
    }
}
