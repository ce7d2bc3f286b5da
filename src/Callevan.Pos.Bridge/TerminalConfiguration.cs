using Callevan.Pos.Bridge.Utility;
using System;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Stores configuration for a terminal (direct connect).
    /// </summary>
    public class TerminalConfiguration
    {
        /// <summary>
        /// Back-reference used to read terminal capabilities. It is supplied by the internal
        /// constructor, so only the bridge creates configurations.
        /// </summary>
        private readonly TerminalBase _terminal;

        /// <summary>
        /// Gets or sets the terminal username/pairing device id (direct connect).
        /// </summary>
        /// <value>The user id.</value>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password/pairing code (direct connect).
        /// </summary>
        /// <value>The password.</value>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the terminal credentials (combined username and password).
        /// </summary>
        public string Credentials
        {
            // Password comes first. For example, Password "abc" and Username "dev1" give
            // "abc||dev1".
            get { return Password + "||" + Username; }
            set
            {
                if (value == null) { Username = null; Password = null; }
                else
                {
                    // Only the text before the first "||" becomes Password and the text up to any
                    // second "||" becomes Username. Input without "||" leaves Username null.
                    var credentials = value.Split(new[] { "||" }, StringSplitOptions.None);
                    Password = credentials[0];
                    Username = (credentials.Length > 1) ? credentials[1] : null;
                }
            }
        }

        private bool _printReceiptsOnTerminal;
        /// <summary>
        /// Gets or sets a value indicating whether to print merchant and
        /// customer receipts on the terminal instead of relying on the
        /// EPOS/Bridge to produce the prints. (direct connect).
        /// </summary>
        /// <value><c>true</c> to enable receipts on the terminal, otherwise <c>false</c>.</value>
        public bool PrintReceiptsOnTerminal
        {
            // Returns true only when enabled and the terminal has not reported that it lacks a
            // printer; any capability value other than TriState.False allows printing.
            get { return _printReceiptsOnTerminal && _terminal.TerminalCapabilities.HasReceiptPrinter != TriState.False; }
            set { _printReceiptsOnTerminal = value; }
        }

        /// <summary>
        /// Gets or sets the print width (direct connect).
        /// </summary>
        /// <value>The print width.</value>
        public byte PrintWidth { get; set; }

        /// <summary>
        /// Gets or sets the currency code
        /// </summary>
        /// <value>The currency code.</value>
        public string CurrencyCode { get; set; } = "826";

        /// <summary>
        /// Gets or sets the hostname or IP address of the device to connect to (direct connect).
        /// </summary>
        /// <value>The name of the host.</value>
        public string Hostname { get; set; }

        /// <summary>
        /// Gets or sets the port to connect to (direct connect).
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the preference when resolving hostnames (direct connect).
        /// </summary>
        /// <value>The preference.</value>
        public HostnamePreference HostnamePreference { get; set; }

        internal string CallevanInformationHost { get; set; } = "gateway.example";

        internal int CallevanInformationPort { get; set; } = 8932;

        /// <summary>
        /// Gets or sets the time allowed to log in to the terminal.
        /// </summary>
        /// <value>The login timeout in milliseconds.</value>
        public int LoginTimeout { get; set; } = 3000;

        /// <summary>
        /// Gets or sets a value indicating whether to enable debug logging.
        /// </summary>
        /// <value><c>true</c> to enable debug logging, otherwise <c>false</c>.</value>
        public bool EnableDebugLogging { get; set; }

        /// <summary>
        /// Gets the debug filename.
        /// </summary>
        /// <value>The debug filename.</value>
        public string DebugFilename
        {
            // Creates the directory on every read. The file name carries the local date, so
            // logging moves to a new file each day.
            get { return System.IO.Path.Combine(System.IO.Directory.CreateDirectory(DebugLogPath).FullName, $"CallevanBridge_{DateTime.Now:yyyyMMdd}.log"); }
        }

        /// <summary>
        /// Gets or sets the debug log path.
        /// </summary>
        /// <value>The debug log path.</value>
        public string DebugLogPath { get; set; } = string.Empty;

        internal bool IsDebugLoggingAvailable
        {
            get
            {
                try
                {
                    // Returns false when logging is disabled, when DebugLogPath fails IsEmpty, or
                    // when creating the directory throws.
                    if (!EnableDebugLogging || DebugLogPath.IsEmpty()) { return false; }
                    return System.IO.Directory.CreateDirectory(DebugLogPath).Exists;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Gets or sets the shared login timeout.
        /// </summary>
        /// <value>The shared login timeout in milliseconds.</value>
        public int SharedLoginTimeout { get; set; } = 20000;

        /// <summary>
        /// Gets or sets the poll frequency.
        /// </summary>
        /// <value>The poll frequency in milliseconds.</value>
        public int PollFrequency { get; set; } = 500;

        /// <summary>
        /// Gets or sets the request timeout
        /// </summary>
        /// <value>The request timeout in milliseconds.</value>
        public int RequestTimeout { get; set; } = 3000;

        /// <summary>
        /// Gets or sets the maximum time to wait for a transaction to complete.
        /// </summary>
        /// <value>The transaction timeout in milliseconds.</value>
        public int TransactionTimeout { get; set; } = 600000;
        /// <summary>
        /// Gets or sets the Callevan API key.
        /// </summary>
        /// <value>The Callevan API key.</value>
        public string CallevanApiKey { get; set; } = string.Empty;

        internal TerminalConfiguration(TerminalBase terminal)
        {
            _terminal = terminal;
        }
    }
}
