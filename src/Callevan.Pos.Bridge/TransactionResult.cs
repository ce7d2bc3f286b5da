namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Possible transaction results.
    /// </summary>
    public enum TransactionResult
    {
        /// <summary>
        /// There have been no transactions yet initiated.
        /// </summary>
        NotStarted = 0,

        /// <summary>
        /// A transaction is in progress.
        /// </summary>
        InProgress,

        /// <summary>
        /// The transaction has been authorised.
        /// </summary>
        Authorised,

        /// <summary>
        /// The transaction has been declined.
        /// </summary>
        Declined,

        /// <summary>
        /// The keep card notification was received.
        /// </summary>
        KeepCard,

        /// <summary>
        /// The transaction has been voided.
        /// </summary>
        Void,

        /// <summary>
        /// An error occurred during the transaction.
        /// </summary>
        Error
    }
}
