namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Types of transaction processed by Bridge.
    /// </summary>
    public enum TransactionType
    {
        /// <summary>
        /// A transaction has not yet been initiated.
        /// </summary>
        None = 0,

        /// <summary>
        /// A sale.
        /// </summary>
        Sale,

        /// <summary>
        /// A pay out notification.
        /// </summary>
        Refund
    }
}
