using System;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Provides information with a Cashback event.
    /// </summary>
    public class CashbackEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the amount of cash the customer has requested.
        /// </summary>
        /// <value>The amount.</value>
        public int Amount { get; set; }

        /// <summary>
        /// Only the terminal creates these. Amount stays 0 unless a handler sets it, and 0 is read
        /// as no cashback.
        /// </summary>
        internal CashbackEventArgs()
        {
        }
    }
}
