/*
 * Simulates a payment terminal in process. Connecting, logging in, discovery, reconciliation and
 * firmware update only change flags and wait random delays, while sales and refunds are scripted
 * from the transaction amount. Callers Connect, then Login, before StartTransaction,
 * ReconcileTotals or UpdateFirmware, all of which go through CheckConnected. StartTransaction
 * walks a fixed sequence of status updates and confirmation callbacks, picking card type, entry
 * method and outcome from digits of TransactionDetail.Amount. It keeps the chosen test card, entry
 * method, outcome and auth code in fields that the private helpers and GetPostTransactionDetail
 * read and write. Clear resets that per-transaction state between runs.
 */
#region Imported Namespaces

using System;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using Callevan.Pos.Bridge.Utility;
using MethodInfo = Callevan.Pos.Bridge.Utility.MethodInfo;
#endregion

namespace Callevan.Pos.Bridge.Terminal
{
    public class Simulator
        : TerminalBase
    {
        #region Constants and Enumerations

        internal const int AutoDetectPort = 0;
        /// <summary>
        /// Login compares TerminalConfiguration.Password with this value, and StartTransaction
        /// requires it as the refund password. The constructor seeds the configuration with it, so
        /// a new instance passes Login unless the configured password is changed.
        /// </summary>
        private const string SimulatorPassword = "123456";
        /// <summary>
        /// Card entry method for the current transaction. DeriveCardMethod maps the thousands digit
        /// of the amount to the first four values and everything else to ChipAndPin, which is also
        /// the field's starting value.
        /// </summary>
        private enum CardMethod
        {
            Keyed,
            SwipeAndSignature,
            ChipAndSignature,
            Contactless,
            ChipAndPin
        }
        /// <summary>
        /// Simulator-side prompts that ProcessConfirmationResponse turns into
        /// Bridge.ConfirmationType requests or into referral and cashback callbacks.
        /// </summary>
        private enum ConfirmationType
        {
            ReceiptPrintedOkay,
            SignatureConfirmation,
            ReferralConfirmation,
            PinBypassConfirmation,
            RemoveReceiptConfirmation,
            CashbackConfirmation
        }

        #endregion

        #region Fields
        /// <summary>
        /// Starting receipt number drawn from CryptoRng for each instance. StartTransaction
        /// increments it once per attempt that passes CheckConnected, before the outcome is known,
        /// and GenerateTransactionData copies it into the detail.
        /// </summary>
        private int _receiptNumber = CryptoRng.GetInt(1, 9999);

        /// <summary>
        /// Authorisation code for the current transaction. It is set by GenerateTransactionResult
        /// or by an accepted referral, and cleared on reversal, on an authorised refund or by
        /// Clear. GetPostTransactionDetail substitutes a generated code when it is empty.
        /// </summary>
        private string _authCode;
        private CardMethod _inputMethod = CardMethod.ChipAndPin;
        /// <summary>
        /// Test card picked from DeriveCardType at the start of each transaction. It is null until
        /// then and after Clear, and a null card makes GetPostTransactionDetail return false.
        /// </summary>
        private TestCard _testCard;
        /// <summary>
        /// Outcome worked out inside StartTransaction. It is copied to
        /// TransactionDetail.TransactionResult only at the end, so the detail still reads
        /// InProgress while the referral, receipt and signature prompts run.
        /// </summary>
        private TransactionResult _transactionResult;
        #endregion

        #region Overrides
        public override void Close()
        {
            Debug(MethodInfo.GetClassAndMethod(), "Closing");

            // Closing twice does nothing more: the second call only logs and returns.
            if (!IsConnected)
            {
                Debug(MethodInfo.GetClassAndMethod(), "Connection already closed");

                return;
            }

            IsConnected = false;

            TerminalState = TerminalState.NotConnected;

            Debug(MethodInfo.GetClassAndMethod(), "Connection closed");
        }

        public override void Clear()
        {
            base.Clear();

            // After base.Clear, only the per-transaction fields kept here are reset. _inputMethod
            // and _receiptNumber carry over, and _inputMethod is overwritten by the next
            // StartTransaction before it is read.
            _authCode = string.Empty;
            _testCard = null;
            _transactionResult = TransactionResult.NotStarted;
        }

        public override bool Connect()
        {
            var method = MethodInfo.GetClassAndMethod();

            if (IsConnected)
            {
                Debug(method, "Connection already open");
                return true;
            }

            Debug(method, "Connecting...");

            // Pauses for a random 100 to 400 ms as drawn by CryptoRng.GetInt. No socket is opened;
            // the flag and the Idle state alone mark the connection.
            Thread.Sleep(CryptoRng.GetInt(100, 400));

            IsConnected = true;
            TerminalState = TerminalState.Idle;

            Debug(method, "Connected");

            return IsConnected;
        }

        public override List<DiscoveredTerminal> DiscoverTerminals(int timeout)
        {
            Debug(MethodInfo.GetClassAndMethod(), "Discovering devices");

            // Returns one fixed loopback entry without probing the network.
            var terminal = new DiscoveredTerminal
            {
                Name = "Simulator",
                Hostname = "127.0.0.1",
                Port = 4400,
                SerialNumber = "1234567890"
            };

            Debug(MethodInfo.GetClassAndMethod(), string.Format("Discovered '{0}' on {1}:{2}",
                terminal.Name, terminal.Hostname, terminal.Port));

            return new List<DiscoveredTerminal> { terminal };
        }

        /// <summary>
        /// Fills card and authorisation fields once a transaction has finished. It returns false
        /// while the detail still reads InProgress or while no test card has been picked. Inside
        /// StartTransaction the detail stays InProgress until just before the final call, so the
        /// earlier calls from ProcessConfirmationResponse stop at the first check.
        /// </summary>
        public override bool GetPostTransactionDetail(bool forceRefresh)
        {
            if (TransactionDetail.TransactionResult == TransactionResult.InProgress)
            {
                return false;
            }

            if (_testCard == null)
            {
                return false;
            }

            // Falls back to "R" plus five random digits when no code was kept, for example after
            // an authorised refund cleared it. That generated value then goes into the cross
            // reference and, for Authorised, into AuthorisationCode.
            var authCode = _authCode.IsEmpty() ? "R" + CryptoRng.GetString(5, CharacterSet.Numerics) : _authCode;

            // A cross reference is built only when none exists: the date as yyMMdd, the time as
            // HHmmss, the auth code, then the suffix XYZ. A code of 123456 therefore gives twelve
            // date-time digits followed by 123456XYZ. A reversal clears the reference, so this
            // call builds it again.
            if (TransactionDetail.CrossReference.IsEmpty())
            {
                TransactionDetail.CrossReference = string.Format("{0:yyMMdd}{1:HHmmss}{2}XYZ",
                    DateTime.Now, DateTime.Now, authCode);
            }

            TransactionDetail.CardType = _testCard.CardType;
            TransactionDetail.ExpiryDate = _testCard.ExpiryDate;
            TransactionDetail.StartDate = _testCard.StartDate;

            // For Authorised, the message becomes "AUTH CODE:" plus the code, replacing any
            // message set earlier in StartTransaction. Results not listed here keep their message.
            switch (TransactionDetail.TransactionResult)
            {
                case TransactionResult.Authorised:
                    TransactionDetail.AuthorisationCode = authCode;
                    TransactionDetail.AuthorisationMessage = "AUTH CODE:" + authCode;
                    break;
                case TransactionResult.Declined:
                    TransactionDetail.AuthorisationMessage = "DECLINED";
                    break;
                case TransactionResult.KeepCard:
                    TransactionDetail.AuthorisationMessage = "DECLINE KEEP CARD";
                    break;
                case TransactionResult.Void:
                    TransactionDetail.AuthorisationMessage = "VOID";
                    break;
                case TransactionResult.Error:
                    TransactionDetail.AuthorisationMessage = "ERROR";
                    break;
            }

            return true;
        }

        public override bool Login()
        {
            Debug(MethodInfo.GetClassAndMethod(), "Logging in");

            if (!IsConnected)
            {
                Debug(MethodInfo.GetClassAndMethod(), "Not Connected");

                LastError = new ApplicationException("Not Connected");

                return false;
            }

            // The constructor sets the configured password to SimulatorPassword, so this check
            // fails only after the configuration has been changed.
            if (TerminalConfiguration.Password != SimulatorPassword)
            {
                Debug(MethodInfo.GetClassAndMethod(), "Bad password");

                LastError = new ApplicationException("Bad password.");

                return false;
            }
            Thread.Sleep(CryptoRng.GetInt(200, 500));
            // Reports the executing assembly's version as the terminal version.
            TerminalVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            IsLoggedIn = true;

            OnStatusUpdate(TransactionStatus.DisplayOnly, "LOGIN SUCCESSFUL");

            Debug(MethodInfo.GetClassAndMethod(), "Logged in");

            return true;
        }

        public override bool Logout()
        {
            Debug(MethodInfo.GetClassAndMethod(), "Logging off");

            // Logging out when not logged in still counts as success.
            if (!IsLoggedIn)
            {
                Debug(MethodInfo.GetClassAndMethod(), "Not logged in");

                return true;
            }
            
            Thread.Sleep(CryptoRng.GetInt(200, 500));

            IsLoggedIn = false;

            OnStatusUpdate(TransactionStatus.DisplayOnly, "LOGOUT SUCCESSFUL");

            Debug(MethodInfo.GetClassAndMethod(), "Logged out");

            return true;
        }

        public override bool ReconcileTotals()
        {
            try
            {
                // Throws when the simulator is not connected or not logged in. The catch turns
                // that into LastError and a false return.
                CheckConnected();

                Clear();

                Thread.Sleep(CryptoRng.GetInt(500, 2000));

                return true;
            }
            catch (Exception ex)
            {
                LastError = ex;
            }

            return false;
        }

        public override bool UpdateFirmware()
        {
            try
            {
                // Same flow as ReconcileTotals: check, clear per-transaction state, wait, then
                // report success.
                CheckConnected();

                Clear();

                Thread.Sleep(CryptoRng.GetInt(500, 2000));

                return true;
            }
            catch (Exception ex)
            {
                LastError = ex;
            }

            return false;
        }

        /// <summary>
        /// Runs a whole scripted transaction synchronously, blocking the calling thread through
        /// several seconds of sleeps. The password is checked only for refunds. Every exit,
        /// cancellation and exceptions included, passes through finally. Exceptions are stored in
        /// LastError and reported as TransactionResult.Error.
        /// </summary>
        internal override TransactionResult StartTransaction(string password)
        {
            try
            {
                CheckConnected();

                TerminalState = TerminalState.Busy;

                // Incremented before the transaction type and cancellation checks, so rejected
                // refunds and cancelled attempts also use up a number.
                _receiptNumber++;

                TransactionDetail.TransactionResult = TransactionResult.InProgress;
                TransactionDetail.TransactionTime = DateTime.Now;

                switch (TransactionDetail.TransactionType)
                {
                    case TransactionType.Sale:
                        break;

                    case TransactionType.Refund:
                        // A wrong refund password sets LastError and then throws. The catch below
                        // replaces LastError with the thrown ArgumentException, so that exception
                        // is what callers see.
                        if (password != SimulatorPassword)
                        {
                            LastError = new ApplicationException("Bad password.");

                            throw new ArgumentException("Password required for refund transactions");
                        }
                        break;

                    // Only Sale and Refund are accepted; any other type ends as Error through the
                    // catch.
                    default:
                        throw new ArgumentException("Invalid transaction type");
                }

                OnStatusUpdate(TransactionStatus.InsertCard, "PRESENT CARD");
                Thread.Sleep(2000);

                // Cancellation is checked only here, after the two-second card prompt; later steps
                // run to completion.
                if (IsCancelled)
                {
                    OnStatusUpdate(TransactionStatus.DisplayOnly, "AMOUNT CANCELLED");
                    TransactionDetail.TransactionResult = TransactionResult.Void;

                    return TransactionDetail.TransactionResult;
                }

                // Card type comes from the hundreds digit of the amount and entry method from the
                // thousands digit. For example, 12345 gives 345 / 100 = 3, the fourth card type,
                // and 2345 / 1000 = 2, SwipeAndSignature.
                _testCard = TestCard.GetTestCard(DeriveCardType());
                _inputMethod = DeriveCardMethod();

                // Both chip methods share the default branch, which shows the card description.
                // Only ChipAndPin then prompts for a PIN and always accepts it.
                switch (_inputMethod)
                {
                    case CardMethod.Keyed:
                        OnStatusUpdate(TransactionStatus.CardAccepted, "KEYED OK");
                        Thread.Sleep(CryptoRng.GetInt(500, 1000));
                        break;
                    case CardMethod.Contactless:
                        OnStatusUpdate(TransactionStatus.CardAccepted, "READ OK");
                        Thread.Sleep(CryptoRng.GetInt(500, 1000));
                        OnStatusUpdate(TransactionStatus.CardAccepted, "AUTHORISING");
                        Thread.Sleep(CryptoRng.GetInt(500, 1000));
                        break;
                    case CardMethod.SwipeAndSignature:
                        OnStatusUpdate(TransactionStatus.CardAccepted, "PAYMENT BEING PROCESSED");
                        Thread.Sleep(CryptoRng.GetInt(500, 1000));
                        OnStatusUpdate(TransactionStatus.SwipeCard, "PLEASE SWIPE CARD");
                        Thread.Sleep(CryptoRng.GetInt(500, 1000));
                        break;
                    default:
                        OnStatusUpdate(TransactionStatus.CardAccepted, "PAYMENT BEING PROCESSED");
                        Thread.Sleep(CryptoRng.GetInt(500, 1000));
                        OnStatusUpdate(TransactionStatus.DisplayOnly, _testCard.Description.ToUpper());
                        Thread.Sleep(CryptoRng.GetInt(500, 1000));

                        if (_inputMethod == CardMethod.ChipAndPin)
                        {
                            OnStatusUpdate(TransactionStatus.AwaitingPinInput, "CUSTOMER PIN");
                            Thread.Sleep(CryptoRng.GetInt(1000, 2000));
                            TransactionDetail.IsPinOk = true;
                            OnStatusUpdate(TransactionStatus.AwaitingPinInput, "PIN ACCEPTED");
                            Thread.Sleep(CryptoRng.GetInt(500, 1000));
                        }
                        break;
                }

                // Cashback is requested before GenerateTransactionData, and only for test cards
                // that support it.
                if (_testCard.SupportsCashback)
                {
                    ProcessConfirmationResponse(ConfirmationType.CashbackConfirmation);
                }

                GenerateTransactionData();

                OnStatusUpdate(TransactionStatus.Authorising, "TRANSACTION BEING PROCESSED");
                Thread.Sleep(CryptoRng.GetInt(1000, 2000));

                // An InProgress result from DeriveTransactionResult marks a referral. A code from
                // the handler turns it into Authorised. No code reverses the transaction, clears
                // the reference and code, and ends it as Declined.
                _transactionResult = DeriveTransactionResult();

                if (_transactionResult == TransactionResult.InProgress)
                {
                    OnStatusUpdate(TransactionStatus.Referred, "TRANSACTION REFERRED");
                    Thread.Sleep(CryptoRng.GetInt(50, 100));

                    if (ProcessConfirmationResponse(ConfirmationType.ReferralConfirmation))
                    {
                        OnStatusUpdate(TransactionStatus.DisplayOnly, "REFERRAL ACCEPTED");
                        Thread.Sleep(CryptoRng.GetInt(1000, 2000));

                        _transactionResult = TransactionResult.Authorised;
                    }
                    else
                    {
                        OnStatusUpdate(TransactionStatus.Reversing, "REVERSING");
                        Thread.Sleep(CryptoRng.GetInt(1000, 2000));

                        TransactionDetail.CrossReference = string.Empty;
                        TransactionDetail.AuthorisationCode = string.Empty;
                        _authCode = string.Empty;

                        _transactionResult = TransactionResult.Declined;
                    }
                }

                // Runs after the referral step, so a referred authorisation keeps its referral
                // code instead of getting a new one.
                GenerateTransactionResult();

                // Receipt confirmation repeats with a REPRINT message until the handler answers
                // true. PrintReceiptsOnTerminal decides whether to ask for receipt removal or for
                // a printed-okay confirmation.
                while (!ProcessConfirmationResponse(TerminalConfiguration.PrintReceiptsOnTerminal
                    ? ConfirmationType.RemoveReceiptConfirmation
                    : ConfirmationType.ReceiptPrintedOkay))
                {
                    OnStatusUpdate(TransactionStatus.DisplayOnly, "REPRINT");
                    Thread.Sleep(CryptoRng.GetInt(1000, 2000));
                }

                // A signature is checked only for authorised signature methods, and only after the
                // receipt step. A rejected signature reverses the result to Declined, the same way
                // a refused referral does.
                if (_transactionResult == TransactionResult.Authorised)
                {
                    if (_inputMethod == CardMethod.ChipAndSignature || _inputMethod == CardMethod.SwipeAndSignature)
                    {
                        OnStatusUpdate(TransactionStatus.AwaitingSignature, "SIGNATURE OK?");
                        Thread.Sleep(CryptoRng.GetInt(50, 100));

                        if (!ProcessConfirmationResponse(ConfirmationType.SignatureConfirmation))
                        {
                            OnStatusUpdate(TransactionStatus.Reversing, "REVERSING");
                            Thread.Sleep(CryptoRng.GetInt(1000, 2000));

                            TransactionDetail.CrossReference = string.Empty;
                            TransactionDetail.AuthorisationCode = string.Empty;
                            _authCode = string.Empty;

                            _transactionResult = TransactionResult.Declined;
                        }
                    }
                }

                // The detail's result is set only here. GetPostTransactionDetail can then get past
                // its InProgress check and complete the card and authorisation fields.
                TransactionDetail.IsComplete = true;
                TransactionDetail.TransactionResult = _transactionResult;

                GetPostTransactionDetail(false);

                return TransactionDetail.TransactionResult;
            }
            catch (Exception ex)
            {
                LastError = ex;
            }
            finally
            {
                // Also runs on the cancelled return and on errors, so Busy never outlasts a call.
                TerminalState = TerminalState.Idle;
            }

            return TransactionResult.Error;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Connection is checked before login, so a disconnected terminal reports Not Connected
        /// even when logged in.
        /// </summary>
        private void CheckConnected()
        {
            if (!IsConnected)
            {
                throw new ApplicationException("Not Connected");
            }

            if (!IsLoggedIn)
            {
                throw new ApplicationException("Not Logged In");
            }
        }

        private CardMethod DeriveCardMethod()
        {
            // Takes the thousands digit with integer arithmetic. For example, 3500 % 10000 = 3500
            // and 3500 / 1000 = 3, giving ChipAndSignature. Digits 4 to 9 give ChipAndPin, as does
            // a negative amount, whose remainder is negative.
            var input = TransactionDetail.Amount % 10000 / 1000;

            switch (input)
            {
                case 0:
                    return CardMethod.Contactless;
                case 1:
                    return CardMethod.Keyed;
                case 2:
                    return CardMethod.SwipeAndSignature;
                case 3:
                    return CardMethod.ChipAndSignature;
            }

            return CardMethod.ChipAndPin;
        }

        private CardType DeriveCardType()
        {
            // The hundreds digit picks one of ten card types in the order listed; for example, 250
            // % 1000 / 100 = 2, the third. The final return is reached only when the remainder is
            // negative.
            var input = TransactionDetail.Amount % 1000 / 100;

            switch (input)
            {
                case 0:
                    return CardType.Visa;
                case 1:
                    return CardType.VisaDebit;
                case 2:
                    return CardType.Electron;
                case 3:
                    return CardType.Mastercard;
                case 4:
                    return CardType.MastercardDebit;
                case 5:
                    return CardType.MaestroUK;
                case 6:
                    return CardType.AmericanExpress;
                case 7:
                    return CardType.Diners;
                case 8:
                    return CardType.Discover;
                case 9:
                    return CardType.JCB;
            }

            return CardType.Visa;
        }

        private TransactionResult DeriveTransactionResult()
        {
            // The outcome comes from the last two digits. 02 is a referral (InProgress) for sales
            // but a direct authorisation for refunds, 04 is keep card, 05 declined, 12 void, 30
            // error, and anything else authorised. For example, 1205 gives 5, Declined, and 1299
            // gives 99, Authorised.
            var result = TransactionDetail.Amount % 100;

            switch (result)
            {
                case 2:
                    return TransactionDetail.TransactionType == TransactionType.Refund
                        ? TransactionResult.Authorised
                        : TransactionResult.InProgress;

                case 4:
                    return TransactionResult.KeepCard;

                case 5:
                    return TransactionResult.Declined;

                case 12:
                    return TransactionResult.Void;

                case 30:
                    return TransactionResult.Error;
            }

            return TransactionResult.Authorised;
        }

        /// <summary>
        /// Copies fixed merchant and terminal identifiers, the receipt number and test card data
        /// into the detail, and sets the card input method. Chip and contactless entries also get
        /// the card's sequence number and application id plus a random 16-character cryptogram.
        /// Errors are stored in LastError and swallowed, so StartTransaction carries on.
        /// </summary>
        private void GenerateTransactionData()
        {
            try
            {
                TransactionDetail.MerchantId = "9999999";
                TransactionDetail.TerminalId = "22080000";

                TransactionDetail.ReceiptNumber = _receiptNumber;

                // Overwrites the time stamped at the start of StartTransaction with the time the
                // card data was captured.
                TransactionDetail.TransactionTime = DateTime.Now;

                TransactionDetail.CardNumber = _testCard.CardNumber;
                TransactionDetail.ExpiryDate = _testCard.ExpiryDate;
                TransactionDetail.StartDate = _testCard.StartDate;

                TransactionDetail.CardType = _testCard.CardType;
                TransactionDetail.CardDescription = _testCard.Description;

                switch (_inputMethod)
                {
                    case CardMethod.Contactless:
                        TransactionDetail.CardInputMethod = CardInputMethod.Contactless;
                        TransactionDetail.PanSequenceNumber = _testCard.PanSequenceNumber;
                        TransactionDetail.ApplicationId = _testCard.ApplicationId;
                        TransactionDetail.ApplicationCryptogram = CryptoRng.GetString(16, CharacterSet.UppercaseAlphanumeric);
                        break;
                    case CardMethod.Keyed:
                        TransactionDetail.CardInputMethod = CardInputMethod.Keyed;
                        break;
                    case CardMethod.SwipeAndSignature:
                        TransactionDetail.CardInputMethod = CardInputMethod.Swiped;
                        break;
                    default:
                        TransactionDetail.CardInputMethod = CardInputMethod.Chip;
                        TransactionDetail.PanSequenceNumber = _testCard.PanSequenceNumber;
                        TransactionDetail.ApplicationId = _testCard.ApplicationId;
                        TransactionDetail.ApplicationCryptogram = CryptoRng.GetString(16, CharacterSet.UppercaseAlphanumeric);
                        break;
                }
            }
            catch (Exception ex)
            {
                LastError = ex;
            }
        }

        /// <summary>
        /// Sets the message and code from _transactionResult. An authorised refund carries no code,
        /// and an authorised referral keeps the code it got from the referral. A fresh six-digit
        /// code is therefore made only for unreferred sales; other results get a fixed message.
        /// </summary>
        private void GenerateTransactionResult()
        {
            switch (_transactionResult)
            {
                case TransactionResult.Authorised:
                    if (TransactionDetail.TransactionType == TransactionType.Refund)
                    {
                        _authCode = string.Empty;
                        TransactionDetail.AuthorisationCode = string.Empty;
                        TransactionDetail.AuthorisationMessage = "REFUND ACCEPTED";
                    }
                    else if (!TransactionDetail.IsReferred)
                    {
                        _authCode = CryptoRng.GetString(6, CharacterSet.Numerics) ?? "";
                        TransactionDetail.AuthorisationCode = _authCode;
                        TransactionDetail.AuthorisationMessage = "AUTH CODE:" + _authCode;
                    }
                    break;
                case TransactionResult.Declined:
                    TransactionDetail.AuthorisationMessage = "DECLINED";
                    break;
                case TransactionResult.KeepCard:
                    TransactionDetail.AuthorisationMessage = "DECLINE KEEP CARD";
                    break;
                case TransactionResult.Void:
                    TransactionDetail.AuthorisationMessage = "VOID";
                    break;
                case TransactionResult.Error:
                    TransactionDetail.AuthorisationMessage = "ERROR";
                    break;
            }
        }

        /// <summary>
        /// Maps each simulator prompt to a host callback and returns whether the step may proceed.
        /// Cashback always returns true after storing the OnCashback amount. An unmapped value sets
        /// LastError and returns false.
        /// </summary>
        private bool ProcessConfirmationResponse(ConfirmationType confirmationType)
        {
            switch (confirmationType)
            {
                case ConfirmationType.ReceiptPrintedOkay:
                    return OnConfirmationRequest(Bridge.ConfirmationType.ReceiptPrintedOkay, true);

                case ConfirmationType.SignatureConfirmation:
                    GetPostTransactionDetail(false);

                    TransactionDetail.IsSignatureRequired = true;

                    if (OnConfirmationRequest(Bridge.ConfirmationType.SignatureOkay))
                    {
                        TransactionDetail.IsSignatureOk = true;

                        return true;
                    }
                    return false;

                case ConfirmationType.ReferralConfirmation:
                    // IsReferred is set before asking for a code, and GenerateTransactionResult
                    // relies on it to keep the referral code. It stays set even when the referral
                    // is refused.
                    TransactionDetail.IsReferred = true;

                    GetPostTransactionDetail(false);

                    var authCode = OnProcessReferral("CALL AUTH CENTER", TransactionDetail.ReferralPhoneNumber);

                    // A null or empty code means the referral was refused.
                    if (string.IsNullOrEmpty(authCode))
                    {
                        return false;
                    }

                    _authCode = authCode;

                    TransactionDetail.AuthorisationCode = authCode;
                    TransactionDetail.AuthorisationMessage = "AUTHORISED: " + authCode;

                    return true;

                case ConfirmationType.PinBypassConfirmation:
                    return OnConfirmationRequest(Bridge.ConfirmationType.AllowPinBypass);

                case ConfirmationType.RemoveReceiptConfirmation:
                    return OnConfirmationRequest(Bridge.ConfirmationType.RemoveReceiptConfirmation, true);

                case ConfirmationType.CashbackConfirmation:
                    TransactionDetail.CashbackAmount = OnCashback();
                    return true;
            }

            LastError = new ApplicationException("Confirmation type unknown");

            return false;
        }
        #endregion

        #region Constructors & Destructors
        /// <summary>
        /// Advertises the simulator's capabilities and a default configuration whose password
        /// matches SimulatorPassword. Because PrintReceiptsOnTerminal is false, StartTransaction
        /// asks for ReceiptPrintedOkay rather than receipt removal.
        /// </summary>
        public Simulator()
        {
            TerminalCapabilities = new TerminalCapabilities(this)
            {
                ConnectionType = ConnectionType.AdHoc,
                HasReceiptPrinter = TriState.False,
                SupportsCurrencySelection = true,
                SupportsDeviceDiscovery = true,
                SupportsReconciliation = true,
                SupportsFirmwareUpdate = true
            };

            TerminalConfiguration = new TerminalConfiguration(this)
            {
                Password = SimulatorPassword,
                PrintReceiptsOnTerminal = false,
                PrintWidth = 18,
                LoginTimeout = 3000,
                SharedLoginTimeout = 20000,
                TransactionTimeout = 600000
            };
        }
        #endregion
    }
}
