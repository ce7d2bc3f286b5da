using System;
using System.Net.Sockets;
using System.Threading;
using Callevan.Pos.Bridge.Utility;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Handles communications with a physical terminal
    /// </summary>
    public abstract partial class TerminalBase : IDisposable
    {
        /// <summary>
        /// Logs in to terminal.
        /// </summary>
        /// <returns>bool.</returns>
        public abstract bool Login();

        /// <summary>
        /// Logs out of terminal.
        /// </summary>
        /// <returns>bool.</returns>
        public abstract bool Logout();

        /// <summary>
        /// Starts an online transaction with a password under Handshake v4
        /// </summary>
        /// <param name="password">Password for transaction.</param>
        /// <returns>TransactionResult.</returns>
        /// <remarks>Password can specify a sale reference or currency code under
        /// Handshake v4.
        /// <para></para>
        /// To specify a Sale Reference, the password should be: SaleReference||Password,
        /// e.g. 'INV-1234||passw0rd'.
        /// <para></para>
        /// To specify a currency code, the password should be: Password|#|CurrencyCode,
        /// e.g. 'passw0rd|#|978'.
        /// </remarks>
        internal abstract TransactionResult StartTransaction(string password);

        /// <summary>
        /// Gets the minimum delay in milliseconds between closing and reopening the connection.
        /// </summary>
        /// <value>The reconnect delay.</value>
        protected virtual int ReconnectDelay => 200;

        /// <summary>
        /// Occurs when the amount of cash that the customer has requested becomes known.
        /// </summary>
        public event CashbackEventHandler Cashback;

        /// <summary>
        /// Occurs when the terminal requires input from the EPOS to authorise continuation
        /// of the transaction.
        /// </summary>
        public event ConfirmationRequestEventHandler ConfirmationRequest;

        /// <summary>
        /// Occurs when the terminal requests a referral phone call.
        /// </summary>
        public event ProcessReferralEventHandler ProcessReferral;

        /// <summary>
        /// Occurs when the terminal status has changed.
        /// </summary>
        public event StatusUpdateEventHandler StatusUpdate;

        /// <summary>
        /// Occurs when the terminal fails to respond in a timely manner.
        /// </summary>
        /// <remarks>Set the Continue flag to <c>true</c> in the event handler to continue.</remarks>
        public event TimeoutEventHandler Timeout;
    }
}
