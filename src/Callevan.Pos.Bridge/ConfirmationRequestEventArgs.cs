using System;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Provides information with a ConfirmationRequest event.
    /// </summary>
    public class ConfirmationRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Gets a value describing the nature of the information that is required to continue the transaction.
        /// </summary>
        /// <value>The confirmation type.</value>
        public ConfirmationType ConfirmationType { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the transaction should continue or abandon.
        /// </summary>
        /// <value><c>true</c> to continue the transaction.</value>
        public bool Continue { get; set; }

        /// <summary>
        /// Continue starts at the caller's default, so a handler that leaves it untouched keeps
        /// that answer.
        /// </summary>
        internal ConfirmationRequestEventArgs(ConfirmationType confirmationType,
            bool defaultContinueState)
        {
            ConfirmationType = confirmationType;
            Continue = defaultContinueState;
        }

        /// <summary>
        /// Without a supplied default, Continue starts false, so a handler that ignores it abandons
        /// the transaction.
        /// </summary>
        internal ConfirmationRequestEventArgs(ConfirmationType confirmationType)
        {
            ConfirmationType = confirmationType;
            Continue = false;
        }
    }
}
