using System;
using Callevan.Pos.Bridge.Utility;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Stores details about a terminal's capabilities (direct connect).
    /// </summary>
    public class TerminalCapabilities
    {
        private readonly TerminalBase _terminal;
        /// <summary>
        /// Type of connection.
        /// </summary>
        public ConnectionType ConnectionType { get; internal set; }
        /// <summary>
        /// Indicates if the terminal has a receipt printer.
        /// </summary>
        public TriState HasReceiptPrinter { get; internal set; }
        /// <summary>
        /// Indicates if the terminal also needs pairing with a cloud token.
        /// </summary>
        public bool RequiresPairing { get; internal set; }
        /// <summary>
        /// Indicates if the terminal supports currency selection.
        /// </summary>
        public bool SupportsCurrencySelection { get; internal set; }
        /// <summary>
        /// Indicates if the terminal supports device discovery.
        /// </summary>
        public bool SupportsDeviceDiscovery { get; internal set; }
        /// <summary>
        /// Indicates if the terminal supports POS-only mode.
        /// </summary>
        public bool SupportsPosOnlyMode { get; internal set; }
        /// <summary>
        /// Indicates if the terminal supports reconciliation (x-report).
        /// </summary>
        public bool SupportsReconciliation { get; internal set; }
        /// <summary>
        /// Indicates if the terminal supports firmware update.
        /// </summary>
        public bool SupportsFirmwareUpdate { get; internal set; }

        /// <summary>
        /// Capabilities belong to one terminal instance and are filled in by the library through
        /// the internal setters. Unset boolean flags read false, so a capability that was never set
        /// looks unsupported.
        /// </summary>
        internal TerminalCapabilities(TerminalBase terminal)
        {
            _terminal = terminal;
        }
    }
}
