using System;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Provides information with a ProcessReferral event.
    /// </summary>
    public class ProcessReferralEventArgs : EventArgs
    {
        /// <summary>
        /// Gets referral message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; }

        /// <summary>
        /// Gets the referral phone number.
        /// </summary>
        /// <value>The phone number.</value>
        public string PhoneNumber { get; }

        /// <summary>
        /// Gets or sets the authorisation code.
        /// </summary>
        /// <value>The authorisation code.</value>
        /// <remarks>
        /// Enter the code that is supplied by phoning PhoneNumber with Message.
        /// Set to empty to manually authorise the transaction (not recommended).
        /// </remarks>
        public string AuthorisationCode { get; set; }

        /// <summary>
        /// AuthorisationCode starts null. A handler that never sets it hands back null, which is
        /// not the empty value the remarks reserve for manual authorisation.
        /// </summary>
        internal ProcessReferralEventArgs(string message,
            string phoneNumber)
        {
            Message = message;
            PhoneNumber = phoneNumber;
        }
    }
}
