using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Callevan.Pos.Bridge;
using TerminalStandIns;
using Xunit;

namespace Callevan.Pos.Bridge.Tests
{
    public class PaxWebLinkTests : IClassFixture<PaxStandIns>
    {
        private readonly PaxStandIns _standIns;

        public PaxWebLinkTests(PaxStandIns standIns)
        {
            _standIns = standIns;
        }

        private TerminalBase Driver()
        {
            var terminal = TerminalFactory.Create(8080);
            terminal.TerminalConfiguration.Hostname = "localhost";
            terminal.TerminalConfiguration.Port = _standIns.Terminal.Port;
            terminal.TerminalConfiguration.PollFrequency = 50;
            return terminal;
        }

        private TerminalBase LoggedIn()
        {
            var terminal = Driver();
            // Pairing must come first, because it sets the username and password that SharedLogin
            // then presents.
            Assert.True(terminal.Pair(_standIns.Terminal.PairingDeviceId, _standIns.Terminal.PairingCode));
            Assert.True(terminal.SharedLogin());
            return terminal;
        }

        [Fact]
        public void PairsWithTheDeviceIdAndCode()
        {
            var terminal = Driver();
            // The capability is read on a fresh driver, before it pairs or connects.
            Assert.True(terminal.TerminalCapabilities.RequiresPairing);
            Assert.True(terminal.Pair(_standIns.Terminal.PairingDeviceId, _standIns.Terminal.PairingCode));
            Assert.Equal(_standIns.Terminal.SerialNumber, terminal.TerminalConfiguration.Username);
            Assert.Matches("^[0-9A-F]{32}$", terminal.TerminalConfiguration.Password);

            var refused = Driver();
            // The right device id with a different code is refused, and the message says so.
            Assert.False(refused.Pair(_standIns.Terminal.PairingDeviceId, "000000"));
            Assert.Equal("Invalid pairing device id or code", refused.LastError.Message);
        }

        [Fact]
        public void LogsInAndOutWithTheToken()
        {
            var terminal = LoggedIn();
            Assert.True(terminal.IsLoggedIn);
            Assert.True(terminal.Logout());
            terminal.Close();
            Assert.False(terminal.IsConnected);

            // After logout the stored password is replaced. Connect still succeeds, but Login is
            // refused as Unauthorised, so the password is what the login checks.
            terminal.TerminalConfiguration.Password = "NOT-THE-TOKEN";
            Assert.True(terminal.Connect());
            Assert.False(terminal.Login());
            Assert.Equal("Unauthorised", terminal.LastError.Message);
        }

        [Fact]
        public void SaleAndRefundAreAuthorised()
        {
            var terminal = LoggedIn();
            var statuses = new List<TransactionStatus>();
            terminal.StatusUpdate += (s, e) => statuses.Add(e.Status);

            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 1000));
            // Exactly three statuses arrive, in this order. The PIN step matches the IsPinOk check
            // further down.
            Assert.Equal(new[] { TransactionStatus.InsertCard, TransactionStatus.CardAccepted, TransactionStatus.AwaitingPinInput }, statuses);
            var detail = terminal.TransactionDetail;
            Assert.Equal("4400123", detail.MerchantId);
            Assert.Equal("22160045", detail.TerminalId);
            Assert.NotEqual(0, detail.ReceiptNumber);
            Assert.Matches("^[0-9]{6}$", detail.AuthorisationCode);
            Assert.Equal("476173******0119", detail.CardNumber);
            Assert.Equal(CardType.VisaDebit, detail.CardType);
            Assert.Equal(CardInputMethod.Chip, detail.CardInputMethod);
            Assert.Equal("826", detail.CurrencyCode);
            Assert.True(detail.IsPinOk);
            // The version is checked after the sale, not straight after login.
            Assert.Equal("WL-2.4.1", terminal.TerminalVersion);

            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Refund, 500));
            // Receipt numbers run on: the refund's number is one more than that of the sale before
            // it.
            Assert.Equal(detail.ReceiptNumber + 1, terminal.TransactionDetail.ReceiptNumber);
            // 1005 is declined, while 1000 and 500 above are authorised.
            Assert.Equal(TransactionResult.Declined, terminal.StartTransaction(TransactionType.Sale, 1005));

            // A reply the till can't read ends the sale in error, not in endless polling
            Assert.Equal(TransactionResult.Error, Till.BoundedSale(terminal, 1006));
            // The failure is wrapped: LastError carries an InvalidOperationException as its inner
            // exception.
            Assert.IsType<InvalidOperationException>(terminal.LastError.InnerException);
        }

        [Fact]
        public void SignatureIsConfirmedOrTheSaleReversed()
        {
            var terminal = LoggedIn();
            var accept = true;
            // Only the signature confirmation can continue, and only while accept is true. Any
            // other confirmation type is refused.
            terminal.ConfirmationRequest += (s, e) => e.Continue = e.ConfirmationType == ConfirmationType.SignatureOkay && accept;

            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 1003));
            Assert.True(terminal.TransactionDetail.IsSignatureOk);

            accept = false;
            // The same amount, 1003, with the signature turned down ends as Declined with NOT
            // AUTHORISED. A follow-on transaction with its own uuid is recorded.
            Assert.Equal(TransactionResult.Declined, terminal.StartTransaction(TransactionType.Sale, 1003));
            Assert.Equal("NOT AUTHORISED", terminal.TransactionDetail.AuthorisationMessage);
            Assert.False(terminal.TransactionDetail.IsSignatureOk);
            Assert.NotEqual(terminal.TransactionDetail.TransactionUuid, Assert.Single(terminal.TransactionDetail.FollowOnTransactionUuids));
        }

        [Fact]
        public async Task CancelVoidsTheSale()
        {
            var terminal = LoggedIn();
            Assert.Equal(TransactionResult.Void, await Till.CancelledSale(terminal));
        }

        [Fact]
        public void SaleIsLookedUpOnTheInformationHost()
        {
            var terminal = LoggedIn();
            // The information settings are set after login but before the sale, and the lookup
            // afterwards is called without the force flag.
            terminal.TerminalConfiguration.CallevanApiKey = _standIns.InformationHost.ApiKey;
            terminal.TerminalConfiguration.CallevanInformationHost = "127.0.0.1";
            terminal.TerminalConfiguration.CallevanInformationPort = _standIns.InformationHost.Port;
            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 2000));
            Assert.True(terminal.GetPostTransactionDetail());
            // Only that both values are filled is checked, not what they are.
            Assert.NotNull(terminal.TransactionDetail.CrossReference);
            Assert.NotNull(terminal.TransactionDetail.CardTrackingToken);
        }
    }
}
