using System;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Provides information with a StatusUpdate event.
    /// </summary>
    public class StatusUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// Gets details of the current transaction status.
        /// </summary>
        /// <value>The status.</value>
        public TransactionStatus Status { get; }

        /// <summary>
        /// Gets free-format message describing the current transaction status.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; }

        /// <summary>
        /// Both values are fixed here. Unlike the other event args, there is nothing for a handler
        /// to write back.
        /// </summary>
        internal StatusUpdateEventArgs(TransactionStatus status,
            string message)
        {
            Status = status;
            Message = message;
        }
    }
}
