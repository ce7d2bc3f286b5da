using Callevan.Pos.Bridge.Utility;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Handles communications with a physical terminal
    /// </summary>
    public abstract partial class TerminalBase
    {
        /// <summary>
        /// Stamped into every debug line so a log can be matched to the build that wrote it. It
        /// stays null if both version lookups fail.
        /// </summary>
        private readonly string _logVersion;
        private Exception _lastError;
        private Socket _socket;

        internal TerminalBase()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Prefers the file version of the assembly on disk and falls back to the assembly
                // version when that lookup throws.
                try { _logVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion; } catch { _logVersion = assembly.GetName().Version.ToString(); }
            }
            catch { }
        }

        /// <summary>
        /// Set by Cancel and cleared only by Clear. SharedLogin checks it before each attempt.
        /// </summary>
        internal bool IsCancelled;
        #region Properties

        /// <summary>
        /// Gets all errors that have occurred.
        /// </summary>
        /// <value>All the errors.</value>
        public System.Collections.Generic.List<Exception> AllErrors { get; private set; } = new System.Collections.Generic.List<Exception>();

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        public virtual bool IsConnected { get; protected set; }
        /// <summary>
        /// Starts at construction time, so a Connect made soon after creation also waits out
        /// ReconnectDelay.
        /// </summary>
        private DateTime _closeTimestamp = DateTime.UtcNow;

        /// <summary>
        /// Gets a value indicating whether this instance is logged in.
        /// </summary>
        /// <value><c>true</c> if this instance is logged in; otherwise, <c>false</c>.</value>
        public bool IsLoggedIn { get; protected set; }

        /// <summary>
        /// Gets the last error.
        /// </summary>
        /// <value>The last error.</value>
        public Exception LastError
        {
            get { return _lastError; }
            protected set
            {
                _lastError = value;
                // Every assignment through this setter is also kept in AllErrors. Code that writes
                // _lastError directly bypasses the history.
                AllErrors.Add(_lastError);
            }
        }

        /// <summary>
        /// False when there is no socket. Socket.Connected reflects the state as of the last socket
        /// operation, not a live check.
        /// </summary>
        internal bool IsSocketConnected => _socket?.Connected ?? false;

        internal int ReadTimeout
        {
            set
            {
                // Only affects the current socket. Connect builds a new socket without this value,
                // so set it after Connect.
                if (_socket != null)
                {
                    _socket.ReceiveTimeout = value;
                }
            }
        }

        /// <summary>
        /// Gets details about the terminal's capabilities.
        /// </summary>
        public TerminalCapabilities TerminalCapabilities { get; internal set; }

        /// <summary>
        /// Gets the terminal configuration.
        /// </summary>
        /// <value>The terminal configuration.</value>
        public TerminalConfiguration TerminalConfiguration { get; internal set; }

        /// <summary>
        /// Gets the terminal state.
        /// </summary>
        /// <value>The terminal state.</value>
        public virtual TerminalState TerminalState { get; protected set; }

        /// <summary>
        /// Gets the terminal version.
        /// </summary>
        /// <value>The terminal version.</value>
        public string TerminalVersion { get; set; }

        /// <summary>
        /// Gets details of the current transaction.
        /// </summary>
        public TransactionDetail TransactionDetail { get; private set; } = new TransactionDetail();

        internal int WriteTimeout
        {
            set
            {
                // Like ReadTimeout, this is lost when Connect replaces the socket.
                if (_socket != null)
                {
                    _socket.SendTimeout = value;
                }
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Requests cancellation of the current transaction.
        /// </summary>
        public virtual void Cancel()
        {
            Debug(MethodInfo.GetClassAndMethod(), "Cancellation requested");
            // Only raises the flag. StartTransaction calls Clear, which resets it, so a Cancel
            // made before StartTransaction has no effect.
            IsCancelled = true;
        }

        /// <summary>
        /// Clears the current transaction state.
        /// </summary>
        public virtual void Clear()
        {
            // Replaces the objects rather than emptying them, so callers holding the old
            // TransactionDetail or AllErrors list keep the old contents.
            TransactionDetail = new TransactionDetail();
            _lastError = null;
            AllErrors = new System.Collections.Generic.List<Exception>();
            IsCancelled = false;
        }

        /// <summary>
        /// Closes the communication port.
        /// </summary>
        public virtual void Close()
        {
            // Recorded before the null check, so even a redundant Close restarts the reconnect
            // delay.
            _closeTimestamp = DateTime.UtcNow;
            TerminalState = TerminalState.NotConnected;
            if (_socket == null) { Debug(MethodInfo.GetClassAndMethod(), "Connection already closed"); return; }
            // The socket is closed and nulled in finally, so a failed Shutdown still leaves the
            // instance ready for a fresh Connect.
            try { _socket.Shutdown(SocketShutdown.Both); Debug(MethodInfo.GetClassAndMethod(), "Connection closed"); } catch (Exception ex) { Debug(MethodInfo.GetClassAndMethod(), "Error closing connection. " + ex.Message); } finally { _socket.Close(); _socket = null; }
        }

        /// <summary>
        /// Opens a communication port.
        /// </summary>
        /// <returns><c>true</c> if success, otherwise <c>false</c>.</returns>
        public virtual bool Connect()
        {
            var method = MethodInfo.GetClassAndMethod();
            // Returns at once without the reconnect delay when the current socket is still
            // connected.
            if (_socket != null && _socket.Connected)
            {
                Debug(method, "Connection already open");
                return true;
            }

            // Time since the last Close. For example, with ReconnectDelay at 500 and 120 ms
            // elapsed, the thread sleeps 380 ms.
            var delta = (int)(DateTime.UtcNow - _closeTimestamp).TotalMilliseconds;
            if (delta < ReconnectDelay) { System.Threading.Thread.Sleep(ReconnectDelay - delta); }

            _socket?.Close();
            // NoDelay sends small frames such as single bytes immediately instead of batching
            // them. A disabled LingerOption lets Close return without waiting.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                      { LingerState = new LingerOption(false, 0), NoDelay = true, ExclusiveAddressUse = false, UseOnlyOverlappedIO = true };
            try
            {
                Debug(method, "Connecting...");
                _socket.Connect(TerminalConfiguration.Hostname, TerminalConfiguration.Port);
                Debug(method, "Connected");
            }
            catch (Exception ex)
            {
                // A connection failure is recorded and reported through the return value rather
                // than thrown.
                LastError = ex;
                Debug(method, "Error connecting. " + ex.Message);
            }

            // TerminalState follows the actual socket state whether or not Connect threw.
            TerminalState = _socket.Connected ? TerminalState.Idle : TerminalState.NotConnected;
            return _socket.Connected;
        }

        /// <summary>
        /// Discovers terminals on the current network.
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <returns>Collection of discovered devices.</returns>
        /// <exception cref="System.NotSupportedException"></exception>
        public virtual System.Collections.Generic.List<DiscoveredTerminal> DiscoverTerminals(int timeout)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get the details of a previous transaction.
        /// </summary>
        /// <param name="merchantId">Callevan merchant account ID.</param>
        /// <param name="terminalId">Callevan virtual terminal ID.</param>
        /// <param name="receiptNumber">Receipt number.</param>
        /// <param name="amount">Transaction amount in pence.</param>
        /// <returns><c>true</c> if transaction details were successfully retrieved, otherwise false.</returns>
        public bool GetTransactionDetail(string merchantId,
            string terminalId,
            int receiptNumber,
            int amount)
        {
            // Only one transaction can be active. The finally block below always resets the state
            // to NotStarted, even on failure.
            if (TransactionDetail.TransactionResult != TransactionResult.NotStarted) { throw new ApplicationException("Transaction in progress"); }
            try
            {
                // Clear creates a new TransactionDetail with no CrossReference, so the call below
                // always goes to the information host.
                Clear();
                TransactionDetail.TransactionResult = TransactionResult.InProgress;
                TransactionDetail.MerchantId = merchantId;
                TransactionDetail.TerminalId = terminalId;
                TransactionDetail.ReceiptNumber = receiptNumber;
                TransactionDetail.Amount = amount;
                return GetPostTransactionDetail(false);
            }
            catch (Exception ex)
            {
                LastError = ex;
                return false;
            }
            finally
            {
                TransactionDetail.TransactionResult = TransactionResult.NotStarted;
            }
        }

        /// <summary>
        /// Retrieves additional details of a transaction.
        /// </summary>
        /// <returns><c>true</c> if transaction details were successfully retrieved, otherwise false.</returns>
        /// <remarks>
        /// Must be called <b>after</b> a transaction has completed to retrieve
        /// supplementary information such as card type.
        /// </remarks>
        public virtual bool GetPostTransactionDetail()
        {
            return GetPostTransactionDetail(false);
        }

        /// <summary>
        /// Retrieves additional details of a transaction.
        /// </summary>
        /// <param name="forceRefresh">Force retrieval of transaction details from Callevan servers.</param>
        /// <returns><c>true</c> if transaction details were successfully retrieved, otherwise false.</returns>
        /// <remarks>
        /// Normally, the first time this is called after a transaction will require a web service call, but
        /// subsequent calls for the same transaction will use cached information unless forceRefresh is set
        /// to <c>true</c>.
        /// <para>Must be called <b>after</b> a transaction has completed to retrieve
        /// supplementary information such as card type and cross references.</para>
        /// </remarks>
        public virtual bool GetPostTransactionDetail(bool forceRefresh)
        {
            var method = MethodInfo.GetClassAndMethod();
            try
            {
                // Without an API key, the method returns false without any network traffic.
                if (TerminalConfiguration.CallevanApiKey.IsEmpty())
                {
                    Debug(method, "Not Configured");
                    return false;
                }

                Debug(method, "Entering");
                // A non-empty CrossReference marks details already fetched for this transaction.
                // Cached values are reused unless forceRefresh is set.
                if (forceRefresh || string.IsNullOrEmpty(TransactionDetail.CrossReference))
                {
                    Debug(method, "Web Service Start");
                    var encoder = new Messaging.MessageEncoder(StringExtensions.FS, true, true);
                    encoder.AddField(TransactionDetail.MerchantId);
                    encoder.AddField(TerminalConfiguration.CallevanApiKey);
                    encoder.AddField(TransactionDetail.TerminalId);
                    // Padded to at least four digits: 7 becomes "0007", and 12345 stays "12345".
                    encoder.AddField(TransactionDetail.ReceiptNumber.ToString("0000"));
                    // Plain integer in pence with no separators: 1250 becomes "1250", and 0
                    // becomes "0".
                    encoder.AddField(TransactionDetail.Amount.ToString("#0"));
                    string response;

                    // Open socket with raw data
                    using (var client = ConnectToInfoHost())
                    {
                        using (var stream = client.GetStream())
                        {
                            using (var writer = new StreamWriter(stream))
                            {
                                writer.Write(encoder.ToString());
                                // The request must be flushed before reading, or the host never
                                // receives it and ReadToEnd waits until the 5000 ms receive
                                // timeout.
                                writer.Flush();

                                using (var reader = new StreamReader(stream))
                                {
                                    // Reads until the host closes the connection. The reply is one
                                    // whole message, not a stream of frames.
                                    response = reader.ReadToEnd();
                                    stream.Close();     // should be closed by server, but just in
                                    client.Close();    // case anything goes wrong.
                                }
                            }
                        }
                    }
                    Debug(method, "Web Service Complete");

                    // With an empty reply, the method returns false and TransactionDetail is left
                    // untouched.
                    if (response.IsEmpty()) { return false; }
                    var decoder = new Messaging.MessageDecoder(StringExtensions.FS, true, true, response);
                    // Reply fields by position: 0 cross reference, 1 authorisation code, 2
                    // authorisation message, 3 card type, 5 expiry, 6 start date, 9 tracking
                    // token.
                    TransactionDetail.CrossReference = decoder[0].GetString();
                    TransactionDetail.ExpiryDate = decoder[5].GetString();
                    TransactionDetail.StartDate = decoder[6].GetString();
                    TransactionDetail.CardTrackingToken = decoder[9].GetNullableGuid();
                    // A code not listed here leaves CardType as it was.
                    switch (decoder[3].GetString())
                    {
                        case "VC": TransactionDetail.CardType = CardType.Visa; break;
                        case "VP": TransactionDetail.CardType = CardType.Visa; break;
                        case "VD": TransactionDetail.CardType = CardType.VisaDebit; break;
                        case "EL": TransactionDetail.CardType = CardType.Electron; break;
                        case "MC": TransactionDetail.CardType = CardType.Mastercard; break;
                        case "MD": TransactionDetail.CardType = CardType.MastercardDebit; break;
                        case "SW": TransactionDetail.CardType = CardType.MaestroUK; break;
                        case "SO": TransactionDetail.CardType = CardType.Solo; break;
                        case "MA": TransactionDetail.CardType = CardType.Maestro; break;
                        case "LA": TransactionDetail.CardType = CardType.Laser; break;
                        case "JC": TransactionDetail.CardType = CardType.JCB; break;
                        case "AM": TransactionDetail.CardType = CardType.AmericanExpress; break;
                        case "DI": TransactionDetail.CardType = CardType.Diners; break;
                        case "DS": TransactionDetail.CardType = CardType.Discover; break;
    }
                    // For referred transactions, the authorisation code and message already held
                    // are kept, not overwritten.
                    if (!TransactionDetail.IsReferred)
                    {
                        TransactionDetail.AuthorisationCode = decoder[1].GetString();
                        TransactionDetail.AuthorisationMessage = decoder[2].GetString();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex;
                return false;
            }
            finally
            {
                Debug(method, "Exiting");
            }
        }

        /// <summary>
        /// Pairs with the specified terminal.
        /// </summary>
        /// <param name="pairingDeviceId">ID of the device created by the terminal Administration pairing process.</param>
        /// <param name="pairingCode">Pairing code displayed by the terminal Administration pairing process.</param>
        /// <returns><c>true</c> if pairing was successful, otherwise false.</returns>
        /// <exception cref="System.NotSupportedException"></exception>
        public virtual bool Pair(string pairingDeviceId,
            string pairingCode)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Prints a reconciliation (x) report for the terminal.
        /// </summary>
        /// <returns><c>true</c> if success, otherwise <c>false</c>.</returns>
        public virtual bool ReconcileTotals()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Opens a persistent communication port.
        /// </summary>
        /// <returns><c>true</c> if success, otherwise <c>false</c>.</returns>
        public bool SharedLogin()
        {
            var loginStartTime = DateTime.Now;
            Debug(MethodInfo.GetClassAndMethod(), "Attempting log in");
            // Retries until SharedLoginTimeout ms have passed. Only a failed Login or an exception
            // causes a retry; a failed Connect ends the attempt at once.
            while ((DateTime.Now - loginStartTime).TotalMilliseconds < TerminalConfiguration.SharedLoginTimeout)
            {
                try
                {
                    // Errors are reset on each attempt, so after success only errors from the
                    // final attempt remain.
                    _lastError = null;
                    AllErrors = new System.Collections.Generic.List<Exception>();
                    if (IsCancelled)
                    {
                        Debug(MethodInfo.GetClassAndMethod(), "Cancelled");
                        Close();
                        return false;
                    }

                    if (!Connect())
                    {
                        Debug(MethodInfo.GetClassAndMethod(), "Log in failed");
                        return false;
                    }

                    if (Login())
                    {
                        Debug(MethodInfo.GetClassAndMethod(), "Logged in");
                        return true;
                    }
                }
                catch (Exception ex) { LastError = ex; Close(); }
            }

            Debug(MethodInfo.GetClassAndMethod(), "Login time expired");
            Close();
            return false;
        }

        /// <summary>
        /// Starts a transaction using the configured password for online access.
        /// </summary>
        /// <param name="transactionType">Transaction type.</param>
        /// <param name="amount">Transaction amount in pence.</param>
        /// <returns>TransactionResult.</returns>
        public TransactionResult StartTransaction(TransactionType transactionType,
            int amount)
        {
            // Clear runs first because it replaces TransactionDetail; fields set before it would
            // be lost.
            Clear();
            TransactionDetail.TransactionType = transactionType;
            TransactionDetail.Amount = amount;
            TransactionDetail.CurrencyCode = TerminalConfiguration.CurrencyCode;
            return StartTransaction(TerminalConfiguration.Password);
        }

        /// <summary>
        /// Updates the firmware.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public virtual bool UpdateFirmware()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates a cancellation token with an optional delay.
        /// </summary>
        /// <param name="millisecondsDelay">Duration of the cancellation delay.</param>
        /// <returns>CancellationTokenSource.</returns>
        /// <remarks>
        /// Creates a cancellation token with an optional delay.
        /// Use the returned <c>System.Threading.CancellationTokenSource</c> in a call to
        /// <c>Cancel</c> to abort this transaction by having the delay expire.
        /// Pass the returned <c>System.Threading.CancellationTokenSource.Token</c> into the <c>
        /// transactionCancellationToken</c> parameter to configure the transaction
        /// to abort this delay time.
        /// </remarks>
        public static System.Threading.CancellationTokenSource CreateCancellationToken(int millisecondsDelay)
        {
            // The source cancels itself after millisecondsDelay ms. A value of -1 never cancels,
            // and values below -1 throw ArgumentOutOfRangeException.
            return new System.Threading.CancellationTokenSource(millisecondsDelay);
        }
        #endregion Methods
        #region Communications
        internal virtual byte[] Read()
        {
            try
            {
                // Receives up to one socket buffer's worth and trims to the bytes actually read.
                // When the peer has closed, the result is an empty array.
                var buffer = new byte[_socket.ReceiveBufferSize];
                var length = _socket.Receive(buffer, SocketFlags.None);
                Array.Resize(ref buffer, length);
                Debug(DebugLogType.Rx, buffer);
                return buffer;
            }
            catch (Exception ex)
            {
                // Any read failure closes the connection, so the caller must Connect again before
                // further I/O.
                Close();
                throw new ApplicationException("Unable to read from socket", ex);
            }
        }

        internal virtual byte[] Read(int requiredBytes)
        {
            try
            {
                var buffer = new byte[requiredBytes];
                // May return fewer than requiredBytes. A request for 4 bytes can yield 2 if only 2
                // have arrived.
                var length = _socket.Receive(buffer, requiredBytes, SocketFlags.None);
                // A zero-byte receive means the peer closed. It is turned into an error so
                // ReadByte can always index [0].
                if (length == 0) { throw new ApplicationException("Remote host closed the connection"); }
                Array.Resize(ref buffer, length);
                Debug(DebugLogType.Rx, buffer);
                return buffer;
            }
            catch (Exception ex)
            {
                Close();
                throw new ApplicationException("Unable to read from socket", ex);
            }
        }

        internal virtual byte ReadByte()
        {
            return Read(1)[0];
        }

        internal virtual void Write(byte[] buffer)
        {
            try
            {
                // Logged before sending, so the log shows the attempted bytes even when the send
                // fails.
                Debug(DebugLogType.Tx, buffer);
                _socket.Send(buffer);
            }
            catch (Exception ex)
            {
                Close();
                throw new ApplicationException("Unable to write to socket", ex);
            }
        }

        internal virtual void WriteByte(byte data)
        {
            Write(new[] { data });
        }

        internal void Debug(string method, string state)
        {
            Debug(DebugLogType.Mi, "[" + method + "] " + state);
        }

        internal void Debug(DebugLogType type, byte[] buffer)
        {
            Debug(type, buffer.Visualise());
        }

        internal void Debug(DebugLogType type, string message)
        {
            try
            {
                // Each line looks like "14:03:22.517  <version>  host:port  [Mi] [Class.Method]
                // state", using local time.
                if (TerminalConfiguration.IsDebugLoggingAvailable)
                {
                    File.AppendAllText(TerminalConfiguration.DebugFilename, string.Format("{0:HH:mm:ss.fff}  {1}  {2}:{3}  [{4}] {5}{6}", DateTime.Now, _logVersion, TerminalConfiguration?.Hostname ?? "Unknown", TerminalConfiguration?.Port, type, message, Environment.NewLine));
                }
            }
            catch { } // ignore logging errors
        }

        private TcpClient ConnectToInfoHost()
        {
            var client = new TcpClient { ReceiveTimeout = 5000, SendTimeout = 3000 };
            try
            {
                // A non-blocking connect lets the wait be bounded by the Poll below rather than by
                // the OS connect timeout.
                client.Client.Blocking = false;
                client.Connect(TerminalConfiguration.CallevanInformationHost, TerminalConfiguration.CallevanInformationPort);
                return client;
            }
            catch (SocketException ex)
            {
                // non-blocking connect still in progress: wait for it to complete
                if (ex.SocketErrorCode == SocketError.WouldBlock || ex.SocketErrorCode == SocketError.AlreadyInProgress)
                {
                    // Poll takes microseconds: 3000000 is 3 seconds. Writability signals that the
                    // connect has completed.
                    if (client.Client.Poll(3000000, SelectMode.SelectWrite))
                    {
                        // Blocking is restored so the stream honours the 5000 ms receive and 3000
                        // ms send timeouts set above.
                        client.Client.Blocking = true;
                        return client;
                    }
                }
                // A connect that does not complete within the wait, or fails for any other reason,
                // closes the client and throws.
                client.Close();
                throw new Exception("Unable to connect to host", ex);
            }
            catch (Exception ex)
            {
                client.Close();
                throw new Exception("Unable to connect to host", ex);
            }
        }
        #endregion Communications

        /// <summary>
        /// Releases all resources used by this <see cref="TerminalBase"/> class.
        /// </summary>
        public virtual void Dispose()
        {
            _socket?.Dispose();
        }
    }
}
