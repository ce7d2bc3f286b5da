/*
 * Drives the driver returned by the fixture's Driver and LoggedIn against the SpireTerminal held
 * by a SpireSPxTests fixture. It covers logon, sales and refunds, where the authorisation code
 * comes from, reconciliation, firmware update, post-transaction lookup, and prompts the till
 * answers. Each test starts from a new driver object, while the terminal and information host
 * behind it stay in place for the whole test class. The confirmation tests attach their
 * ConfirmationRequest, ProcessReferral or Cashback handler before StartTransaction, and the value
 * the handler sets decides the result.
 */
using System;
using System.Collections.Generic;
using Callevan.Pos.Bridge;
using TerminalStandIns;
using Xunit;

namespace Callevan.Pos.Bridge.Tests
{
    /// <summary>
    /// xUnit builds one SpireStandIns for all tests in this class and disposes it after them, so
    /// every test here shares its terminal and information host.
    /// </summary>
    public class SpireSPxTests : IClassFixture<SpireStandIns>
    {
        private readonly SpireStandIns _standIns;

        public SpireSPxTests(SpireStandIns standIns)
        {
            _standIns = standIns;
        }

        [Fact]
        public void LogsOnWithItsPassword()
        {
            // LoggedIn has already asserted SharedLogin, so the version is read from a session
            // that is up.
            var terminal = _standIns.LoggedIn();
            Assert.Equal("SPX-1.9.4", terminal.TerminalVersion);
            // Logout must succeed and clear IsLoggedIn before Close, and Close in turn must clear
            // IsConnected.
            Assert.True(terminal.Logout());
            Assert.False(terminal.IsLoggedIn);
            terminal.Close();
            Assert.False(terminal.IsConnected);

            // This second driver connects without logging in, so Login can be tried with chosen
            // passwords.
            var refused = _standIns.Driver();
            Assert.True(refused.Connect());
            refused.TerminalConfiguration.Password = "12345";
            Assert.False(refused.Login());
            // Two different wrong passwords are expected to give messages that differ only by a
            // trailing full stop, so each exact string is checked.
            Assert.Equal("Bad password", refused.LastError.Message);
            refused.TerminalConfiguration.Password = "123456";
            Assert.False(refused.Login());
            Assert.Equal("Bad password.", refused.LastError.Message);
        }

        [Fact]
        public void SaleAndRefundAreAuthorised()
        {
            var terminal = _standIns.LoggedIn();
            var statuses = new List<TransactionStatus>();
            // The handler collects progress reports in order, and the list is compared right after
            // the sale, so it holds only the sale's statuses.
            terminal.StatusUpdate += (s, e) => statuses.Add(e.Status);

            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 1000));
            Assert.Equal(new[] { TransactionStatus.InsertCard, TransactionStatus.AwaitingPinInput, TransactionStatus.PinAccepted,
                                 TransactionStatus.Authorising, TransactionStatus.DisplayOnly }, statuses);
            var detail = terminal.TransactionDetail;
            Assert.Equal("22190011", detail.TerminalId);
            Assert.Equal("4400555", detail.MerchantId);
            Assert.NotEqual(0, detail.ReceiptNumber);
            Assert.Equal("476173******0119", detail.CardNumber);
            Assert.Equal(CardType.Visa, detail.CardType);
            Assert.Equal(CardInputMethod.Chip, detail.CardInputMethod);
            Assert.Equal("2812", detail.ExpiryDate);
            Assert.Equal("A0000000031010", detail.ApplicationId);
            // The cryptogram is expected as a two-character prefix, a colon and a space, then 16
            // upper-case hex digits.
            Assert.Matches("^80: [0-9A-F]{16}$", detail.ApplicationCryptogram);
            Assert.True(detail.IsPinOk);

            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Refund, 500));
            // The refund on the same driver must take the next receipt number after the sale; for
            // example, a sale receipt of 41 means a refund receipt of 42.
            Assert.Equal(detail.ReceiptNumber + 1, terminal.TransactionDetail.ReceiptNumber);
            // The terminal is expected to decline 1005, so the same session also covers a decline.
            Assert.Equal(TransactionResult.Declined, terminal.StartTransaction(TransactionType.Sale, 1005));
        }

        [Fact]
        public void AuthorisationCodeComesFromTheReceiptOrTheApprovalStatus()
        {
            var terminal = _standIns.LoggedIn();
            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 1200));
            // Without terminal printing, the code is six digits, the message is the code prefixed
            // with "AUTH: ", and the PAN sequence number is filled in.
            Assert.Matches("^[0-9]{6}$", terminal.TransactionDetail.AuthorisationCode);
            Assert.Equal("AUTH: " + terminal.TransactionDetail.AuthorisationCode, terminal.TransactionDetail.AuthorisationMessage);
            Assert.Equal("01", terminal.TransactionDetail.PanSequenceNumber);

            var approval = string.Empty;
            var printing = _standIns.Driver();
            printing.TerminalConfiguration.PrintReceiptsOnTerminal = true;
            // Only the last status that starts with APPROVAL is kept, and after the sale it must
            // be "APPROVAL " followed by the code.
            printing.StatusUpdate += (s, e) => { if (e.Message.StartsWith("APPROVAL")) approval = e.Message; };
            // The driver is logged in after PrintReceiptsOnTerminal is set, rather than through
            // LoggedIn, so the setting is already in place at logon.
            Assert.True(printing.SharedLogin());
            Assert.Equal(TransactionResult.Authorised, printing.StartTransaction(TransactionType.Sale, 1200));
            Assert.Equal("APPROVAL " + printing.TransactionDetail.AuthorisationCode, approval);
            // With terminal printing, no PAN sequence number is expected.
            Assert.Null(printing.TransactionDetail.PanSequenceNumber);
        }

        [Fact]
        public void ReconcilesAndUpdates()
        {
            var terminal = _standIns.LoggedIn();
            Assert.True(terminal.ReconcileTotals());
            Assert.True(terminal.UpdateFirmware());
        }

        [Fact]
        public void SalesAreLookedUpAndOfflineOnesUploaded()
        {
            var terminal = _standIns.LoggedIn();
            // These settings point the driver at the fixture's own information host: its API key,
            // the loopback address and the port it bound.
            terminal.TerminalConfiguration.CallevanApiKey = _standIns.InformationHost.ApiKey;
            terminal.TerminalConfiguration.CallevanInformationHost = "127.0.0.1";
            terminal.TerminalConfiguration.CallevanInformationPort = _standIns.InformationHost.Port;

            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 1100));
            // For the 1100 sale, the lookup with no argument succeeds and fills CrossReference.
            Assert.True(terminal.GetPostTransactionDetail());
            Assert.NotNull(terminal.TransactionDetail.CrossReference);

            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 1108));
            Assert.Equal(CardInputMethod.Contactless, terminal.TransactionDetail.CardInputMethod);
            // For the contactless 1108 sale, the plain lookup fails and only the call passing true
            // succeeds. After it, CrossReference is set and the authorisation code reads Y3.
            Assert.False(terminal.GetPostTransactionDetail());
            Assert.True(terminal.GetPostTransactionDetail(true));
            Assert.NotNull(terminal.TransactionDetail.CrossReference);
            Assert.Equal("Y3", terminal.TransactionDetail.AuthorisationCode);
        }
    }

    public class SpireSPxConfirmationTests : IClassFixture<SpireStandIns>
    {
        private readonly SpireStandIns _standIns;

        public SpireSPxConfirmationTests(SpireStandIns standIns)
        {
            _standIns = standIns;
        }

        [Theory]
        [InlineData(true, TransactionResult.Authorised)]
        [InlineData(false, TransactionResult.Declined)]
        public void SignatureIsConfirmedByTheTill(bool accept, TransactionResult expected)
        {
            var terminal = _standIns.LoggedIn();
            // The Continue value decides the outcome: true gives Authorised with IsSignatureOk,
            // false gives Declined, and IsSignatureRequired is set either way.
            terminal.ConfirmationRequest += (s, e) => e.Continue = accept;
            Assert.Equal(expected, terminal.StartTransaction(TransactionType.Sale, 1003));
            Assert.True(terminal.TransactionDetail.IsSignatureRequired);
            Assert.Equal(accept, terminal.TransactionDetail.IsSignatureOk);
        }

        [Theory]
        [InlineData("A1B2C3", TransactionResult.Authorised)]
        [InlineData("", TransactionResult.Declined)]
        public void ReferralIsAnsweredByTheTill(string authorisationCode, TransactionResult expected)
        {
            var terminal = _standIns.LoggedIn();
            var phoneNumber = string.Empty;
            // The handler records the phone number the terminal offers and hands back the theory's
            // code; the empty code is expected to end in Declined.
            terminal.ProcessReferral += (s, e) => { phoneNumber = e.PhoneNumber; e.AuthorisationCode = authorisationCode; };
            Assert.Equal(expected, terminal.StartTransaction(TransactionType.Sale, 1002));
            Assert.Equal("08001234567", phoneNumber);
            Assert.True(terminal.TransactionDetail.IsReferred);
            // Only an authorised referral is expected to carry the code the till supplied.
            if (expected == TransactionResult.Authorised)
            {
                Assert.Equal(authorisationCode, terminal.TransactionDetail.AuthorisationCode);
            }
        }

        [Fact]
        public void CashbackIsAskedFor()
        {
            var terminal = _standIns.LoggedIn();
            // The amount the handler sets must come back unchanged in CashbackAmount.
            terminal.Cashback += (s, e) => e.Amount = 2500;
            Assert.Equal(TransactionResult.Authorised, terminal.StartTransaction(TransactionType.Sale, 1007));
            Assert.Equal(2500, terminal.TransactionDetail.CashbackAmount);
        }
    }
}
