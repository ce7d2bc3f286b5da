namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Event sources that can receive timeouts.
    /// </summary>
    public enum TimeoutEventSource
    {
        /// <summary>
        /// No source.
        /// </summary>
        None = 0,

        /// <summary>
        /// Timeout occurred when connecting.
        /// </summary>
        Connect = 1,

        /// <summary>
        /// Timeout occurred when login on.
        /// </summary>
        Login = 2,

        /// <summary>
        /// Timeout occurred when awaiting a response from a transaction.
        /// </summary>
        Transaction = 3,

        /// <summary>
        /// Timeout occurred when cancelling the terminal.
        /// </summary>
        Cancel = 4,

        /// <summary>
        /// Timeout occurred when performing reconciliation.
        /// </summary>
        Reconcile = 5
    }
}
