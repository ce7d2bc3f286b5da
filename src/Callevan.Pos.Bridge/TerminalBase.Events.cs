/*
 * Raises the terminal's public events for the protocol code and turns each handler's reply into a
 * plain return value. When no handler is attached, or a handler throws, each method returns a
 * fixed fallback instead. Exceptions are caught and stored in LastError, which also appends them
 * to AllErrors, so a failing handler cannot break the transaction flow. A caller can only tell "no
 * handler" from "handler failed" by checking LastError.
 */
using Callevan.Pos.Bridge.Utility;
using System;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Handles communications with a physical terminal
    /// </summary>
    public abstract partial class TerminalBase
    {
        /// <summary>
        /// Raises the Cashback event.
        /// </summary>
        internal int OnCashback()
        {
            try
            {
                // With no subscriber, the cashback amount is taken as zero.
                if (Cashback == null) { return 0; }
                var e = new CashbackEventArgs();
                Cashback(this, e);
                // Every handler shares one args object, so with several subscribers the last one
                // to set Amount wins; if none sets it, zero is returned.
                return e.Amount;
            }
            catch (Exception ex)
            {
                LastError = ex;
                return 0;
            }
        }

        /// <summary>
        /// Raises the ConfirmationRequest event.
        /// </summary>
        internal bool OnConfirmationRequest(ConfirmationType confirmationType, bool defaultContinueState)
        {
            try
            {
                // Without a handler, the caller's default decides whether the transaction
                // continues.
                if (ConfirmationRequest == null) { return defaultContinueState; }
                var e = new ConfirmationRequestEventArgs(confirmationType, defaultContinueState);
                ConfirmationRequest(this, e);
                return e.Continue;
            }
            catch (Exception ex)
            {
                LastError = ex;
                return defaultContinueState;
            }
        }

        /// <summary>
        /// Raises the ConfirmationRequest event assuming the default response will be no.
        /// </summary>
        internal bool OnConfirmationRequest(ConfirmationType confirmationType)
        {
            try
            {
                // This overload treats a missing or throwing handler as "do not continue".
                if (ConfirmationRequest == null) { return false; }
                var e = new ConfirmationRequestEventArgs(confirmationType);
                ConfirmationRequest(this, e);
                return e.Continue;
            }
            catch (Exception ex)
            {
                LastError = ex;
                return false;
            }
        }

        /// <summary>
        /// Raises the ProcessReferral event.
        /// </summary>
        internal string OnProcessReferral(string message,
            string phoneNumber)
        {
            try
            {
                // Null means no handler or a failed handler, which is distinct from an empty code
                // a handler sets on purpose.
                if (ProcessReferral == null) { return null; }
                var e = new ProcessReferralEventArgs(message, phoneNumber);
                ProcessReferral(this, e);
                // If the handler leaves AuthorisationCode unset, null is returned here too.
                return e.AuthorisationCode;
            }
            catch (Exception ex)
            {
                LastError = ex;
                return null;
            }
        }

        /// <summary>
        /// Raises the StatusUpdate event.
        /// </summary>
        internal void OnStatusUpdate(TransactionStatus status,
            string message)
        {
            // The update is fire-and-forget: handler exceptions are only recorded.
            try { StatusUpdate?.Invoke(this, new StatusUpdateEventArgs(status, message)); } catch (Exception ex) { LastError = ex; }
        }

        /// <summary>
        /// Raises the Timeout event.
        /// </summary>
        internal bool OnTimeout(TimeoutEventSource timeoutEventSource,
            int count,
            DateTime startTime)
        {
            try
            {
                // A None source never reaches handlers and returns false, meaning stop waiting.
                if (Timeout == null || timeoutEventSource == TimeoutEventSource.None) { return false; }
                // The duration uses local time from startTime; for example, a start 4.5 s ago
                // gives 00:00:04.5.
                var e = new TimeoutEventArgs(timeoutEventSource, count, DateTime.Now - startTime);
                Timeout(this, e);
                return e.Continue;
            }
            catch (Exception ex)
            {
                LastError = ex;
                // A throwing handler ends the wait rather than continuing it.
                return false;
            }
        }
    }
}
