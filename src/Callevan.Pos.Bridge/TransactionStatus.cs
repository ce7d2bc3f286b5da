namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Transaction messages sent by the Terminal.
    /// </summary>
    public enum TransactionStatus
    {
        /// <summary>
        /// Status response was invalid or not recognised by Bridge.
        /// </summary>
        StatusResponseError = 0,

        /// <summary>
        /// Diagnostic information from the terminal.
        /// </summary>
        Diagnostic,

        /// <summary>
        /// Display Only.
        /// </summary>
        DisplayOnly,

        /// <summary>
        /// Insert Card.
        /// </summary>
        InsertCard,

        /// <summary>
        /// Swipe Card.
        /// </summary>
        SwipeCard,

        /// <summary>
        /// Card Accepted.
        /// </summary>
        CardAccepted,

        /// <summary>
        /// Card Rejected.
        /// </summary>
        CardRejected,

        /// <summary>
        /// Application Select.
        /// </summary>
        ApplicationSelect,

        /// <summary>
        /// Awaiting Customer Input.
        /// </summary>
        AwaitingCustomerInput,

        /// <summary>
        /// Awaiting PIN Input.
        /// </summary>
        AwaitingPinInput,

        /// <summary>
        /// PIN Accepted.
        /// </summary>
        PinAccepted,

        /// <summary>
        /// PIN Failed.
        /// </summary>
        PinFailed,

        /// <summary>
        /// Connecting to Authorisation Server.
        /// </summary>
        Connecting,

        /// <summary>
        /// Authorising Transaction.
        /// </summary>
        Authorising,

        /// <summary>
        /// Transaction Referred.
        /// </summary>
        Referred,

        /// <summary>
        /// Awaiting Customer Signature.
        /// </summary>
        AwaitingSignature,

        /// <summary>
        /// Reversing Transaction.
        /// </summary>
        Reversing,

        /// <summary>
        /// Cancelling Transaction.
        /// </summary>
        Cancelling,

        /// <summary>
        /// Card Removal.
        /// </summary>
        RemoveCard
    }
}
