using Callevan.Pos.Bridge.Utility;
using System;
using System.Collections.Generic;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Stores details about a transaction.
    /// </summary>
    public class TransactionDetail
    {
        /// <summary>
        /// Both amounts are held as magnitudes. Their setters discard any sign.
        /// </summary>
        private int _amount;
        private int _cashbackAmount;

        /// <summary>
        /// Only the library builds transaction details. Callers get read-only data because every
        /// setter is internal.
        /// </summary>
        internal TransactionDetail()
        {
        }

        /// <summary>
        /// Gets the unique identifier of the transaction (information only).
        /// </summary>
        /// <value>The transaction unique identifier.</value>
        public Guid TransactionUuid { get; internal set; }

        /// <summary>
        /// Gets the type of the transaction.
        /// </summary>
        /// <value>The type of the transaction.</value>
        public TransactionType TransactionType { get; internal set; }

        /// <summary>
        /// Gets the transaction amount excluding cashback.
        /// </summary>
        /// <value>The amount.</value>
        public int Amount
        {
            get => _amount;
            // The sign is dropped, so -1250 is stored as 1250 and direction has to be read from
            // other fields such as TransactionType. Math.Abs throws OverflowException for
            // int.MinValue, so that value cannot be assigned.
            internal set => _amount = Math.Abs(value);
        }

        /// <summary>
        /// Gets the cashback amount.
        /// </summary>
        /// <value>The amount.</value>
        public int CashbackAmount
        {
            get => _cashbackAmount;
            // Same rule as Amount: the sign is discarded and int.MinValue throws on assignment.
            internal set => _cashbackAmount = Math.Abs(value);
        }

        /// <summary>
        /// Gets the transaction currency code.
        /// </summary>
        /// <value>The currency code.</value>
        public string CurrencyCode { get; internal set; }

        /// <summary>
        /// Gets the transaction time.
        /// </summary>
        /// <value>The transaction time.</value>
        public DateTime TransactionTime { get; internal set; }

        /// <summary>
        /// Gets the receipt number.
        /// </summary>
        /// <value>The receipt number.</value>
        public int ReceiptNumber { get; internal set; }

        /// <summary>
        /// Gets the overall result of the transaction.
        /// </summary>
        /// <value>The transaction result.</value>
        public TransactionResult TransactionResult { get; internal set; }

        /// <summary>
        /// Gets the authorisation code.
        /// </summary>
        /// <value>The authorisation code.</value>
        /// <remarks>
        /// Set to "Y3" for offline authorisations in Version 4 terminals.
        /// </remarks>
        public string AuthorisationCode { get; internal set; }

        /// <summary>
        /// Gets the authorisation message.
        /// </summary>
        /// <value>The authorisation message.</value>
        /// <remarks>
        /// Provides more detail on the authorisation response.
        /// </remarks>
        public string AuthorisationMessage { get; internal set; }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        /// <remarks>
        /// Provides a summary message for the status of a transaction.
        /// </remarks>
        public string Message
        {
            get
            {
                // Message is never stored. It is worked out on each read from TransactionResult
                // and IsComplete, so it follows later changes to either.
                switch (TransactionResult)
                {
                    case TransactionResult.NotStarted: return "NO RESPONSE";
                    case TransactionResult.InProgress: return "IN PROGRESS";
                    // An authorised result reads AUTHORISING until IsComplete becomes true, e.g.
                    // Authorised with IsComplete false gives "AUTHORISING".
                    case TransactionResult.Authorised: return IsComplete ? "AUTHORISED" : "AUTHORISING";
                    case TransactionResult.Declined: return "DECLINED";
                    case TransactionResult.KeepCard: return "KEEP CARD DECLINED";
                    case TransactionResult.Void: return "VOID";
                    // Every TransactionResult value not listed above, and any out-of-range value,
                    // reads as a failure.
                    default: return "TRANSACTION FAILED";
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the transaction is complete.
        /// </summary>
        /// <value><c>true</c> if complete, otherwise <c>false</c>.</value>
        public bool IsComplete { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the PIN number was correct
        /// </summary>
        /// <value><c>true</c> if PIN was correct; otherwise, <c>false</c>.</value>
        public bool IsPinOk { get; internal set; }

        /// <summary>
        /// Returns a value indicating whether the transaction is being referred to a voice authorisation centre.
        /// </summary>
        /// <value><c>true</c> if referred; otherwise, <c>false</c>.</value>
        public bool IsReferred { get; internal set; }

        /// <summary>
        /// Returns a value indicating whether the transaction has been authorised with a signature.
        /// </summary>
        /// <value><c>true</c> if signature ok; otherwise, <c>false</c>.</value>
        public bool IsSignatureOk { get; internal set; }

        /// <summary>
        /// Returns a value indicating whether the transaction requires a signature.
        /// </summary>
        /// <value><c>true</c> if signature required; otherwise, <c>false</c>.</value>
        public bool IsSignatureRequired { get; internal set; }

        /// <summary>
        /// Gets the merchant identifier.
        /// </summary>
        /// <value>The merchant identifier.</value>
        public string MerchantId { get; internal set; }

        /// <summary>
        /// Gets the terminal identifier.
        /// </summary>
        /// <value>The terminal identifier.</value>
        public string TerminalId { get; internal set; }

        /// <summary>
        /// Gets the card input method.
        /// </summary>
        /// <value>The card input method.</value>
        public CardInputMethod CardInputMethod { get; internal set; }

        /// <summary>
        /// Gets the PAN.
        /// </summary>
        /// <value>The card number.</value>
        public string CardNumber { get; internal set; }

        /// <summary>
        /// Gets the type of the card.
        /// </summary>
        /// <value>The type of the card.</value>
        public CardType CardType { get; internal set; }

        /// <summary>
        /// Gets the card description.
        /// </summary>
        /// <value>The card description.</value>
        public string CardDescription { get; internal set; }

        /// <summary>
        /// Gets the card expiry date.
        /// </summary>
        /// <value>The expiry date.</value>
        public string ExpiryDate { get; internal set; }

        /// <summary>
        /// Gets the card start date.
        /// </summary>
        /// <value>The start date.</value>
        public string StartDate { get; internal set; }

        /// <summary>
        /// Gets the card PAN sequence number.
        /// </summary>
        /// <value>The PAN sequence number.</value>
        public string PanSequenceNumber { get; internal set; }

        /// <summary>
        /// Gets the card tracking token.
        /// </summary>
        /// <value>The card tracking token.</value>
        public Guid? CardTrackingToken { get; internal set; }

        /// <summary>
        /// Gets the application identifier.
        /// </summary>
        /// <value>The application identifier.</value>
        public string ApplicationId { get; internal set; }

        /// <summary>
        /// Gets the application cryptogram.
        /// </summary>
        /// <value>The application cryptogram.</value>
        public string ApplicationCryptogram { get; internal set; }

        /// <summary>
        /// Gets the follow on transaction identifier.
        /// </summary>
        /// <value>The follow on transaction identifier.</value>
        public List<Guid> FollowOnTransactionUuids { get; internal set; } = new List<Guid>();

        /// <summary>
        /// Gets the cross reference for the transaction on Callevan servers.
        /// </summary>
        /// <value>The cross reference.</value>
        public string CrossReference { get; internal set; }

        /// <summary>
        /// Gets the phone number to call to authorise a referred transaction.
        /// </summary>
        /// <value>The referral phone number.</value>
        public string ReferralPhoneNumber { get; internal set; }
    }
}
