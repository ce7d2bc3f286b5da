namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Types of debug log to create.
    /// </summary>
    internal enum DebugLogType
    {
        /// <summary>
        /// Log the responses we receive from the POS.
        /// </summary>
        Rx,

        /// <summary>
        /// Log the requests we have sent to the POS.
        /// </summary>
        Tx,

        /// <summary>
        /// Debug log the messages we find impossible to interpret.
        /// </summary>
        Mi
    }
}
