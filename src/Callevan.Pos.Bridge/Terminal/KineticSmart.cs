/*
 * Drives a card payment terminal through HTTPS JSON calls, and finds terminals by listening for
 * UDP broadcasts. Connect pings the terminal, Login reads its info and pushes receipt and
 * return-to-idle settings, and StartTransaction or ReconcileTotals posts a command and then polls
 * the transaction endpoint until a final result arrives, following any follow-up transaction ids.
 * Every HTTP request goes through one shared HttpClient, whose certificate callback and overall
 * timeout are set in the constructor. HttpGet, HttpPost and the poll loop pass request timeouts to
 * OnTimeout, which decides whether to retry. Cancel posts to the terminal while a flag pauses
 * polling, and the static helpers at the end map terminal replies onto TransactionDetail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Callevan.Pos.Bridge.Terminal.Kinetic;
using Callevan.Pos.Bridge.Utility;
using MethodInfo = Callevan.Pos.Bridge.Utility.MethodInfo;

namespace Callevan.Pos.Bridge.Terminal
{
    /// <summary>
    ///     Communications module for Kinetic Smart terminals
    /// </summary>
    public class KineticSmart : TerminalBase
    {
        /// <summary>
        /// Default port placed in the configuration by the constructor; ApiUrl uses whatever port
        /// the configuration holds at call time.
        /// </summary>
        internal const int AutoDetectPort = 44443;
        /// <summary>
        /// Local UDP port bound by DiscoverTerminals to receive terminal broadcasts.
        /// </summary>
        private const int DiscoveryPort = 33310;
        /// <summary>
        /// Shared by HttpGet, HttpPost and PollTransactionStatus; its overall Timeout is fixed from
        /// TransactionTimeout when the constructor runs, so later changes to that setting do not
        /// reach it.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Set by Cancel for the duration of its cancel POST; PollTransactionStatus spins on it so
        /// that no status poll is sent while the cancel request is in flight.
        /// </summary>
        private bool _isCancelPending;

        /// <inheritdoc />
        public override TerminalState TerminalState
        {
            // Gets a live state from the terminal on every read rather than a cached value, so
            // each access costs one unauthenticated HTTP GET when connected.
            get
            {
                try
                {
                    // With no connection or an empty host name, no request is attempted.
                    if (!IsConnected || TerminalConfiguration.Hostname.IsEmpty())
                    {
                        return TerminalState.NotConnected;
                    }

                    string url = ApiUrl + "/api/v1/info.json";
                    // Uses the default TimeoutEventSource.None; any failure, including a timeout
                    // that OnTimeout declines to retry or an undecodable reply, falls to the catch
                    // and reports Unknown rather than throwing.
                    InfoResponse response = HttpGet<InfoResponse>(url, false);
                    return response.IsBusy ? TerminalState.Busy : TerminalState.Idle;
                }
                catch
                {
                    return TerminalState.Unknown;
                }
            }
        }

        /// <summary>
        ///     Returns formed URL for communications with terminal
        /// </summary>
        private string ApiUrl
        {
            // Builds the base address in one of three ways; a port of 44443 is used in the
            // examples.
            get
            {
                if (TerminalConfiguration.HostnamePreference == HostnamePreference.PreferIpAddress)
                {
                    // PreferIpAddress puts the configured value into the URL as is, so an IP
                    // address here yields a certificate name mismatch that
                    // ValidateServerCertificate accepts only for certificates issued under the
                    // terminal domain.
                    return string.Format("https://{0}:{1}", TerminalConfiguration.Hostname, TerminalConfiguration.Port);
                }
                // If a host name has been supplied, then try this first
                if (!IPAddress.TryParse(TerminalConfiguration.Hostname, out IPAddress _))
                {
                    return string.Format(
                        "https://{0}:{1}", 
                        TerminalConfiguration.Hostname,
                        TerminalConfiguration.Port);
                }
                return string.Format(
                    "https://ip-{0}.devices.kineticsmart.com:{1}",
                    TerminalConfiguration.Hostname.Replace(".", "-"),
                    TerminalConfiguration.Port);
            }
        }

        public KineticSmart()
        {
            // Announces ad hoc connections with discovery and reconciliation support; the receipt
            // printer capability stays unset until Login reads the terminal info.
            TerminalCapabilities = new TerminalCapabilities(this)
            {
                ConnectionType = ConnectionType.AdHoc,
                SupportsDeviceDiscovery = true,
                SupportsReconciliation = true,
            };

            // Default timeouts in milliseconds: 10 s for login and for each request, 30 s for a
            // shared login, and 600 s (10 minutes) for a whole transaction.
            TerminalConfiguration = new TerminalConfiguration(this)
            {
                Port = AutoDetectPort,
                PrintReceiptsOnTerminal = false,
                LoginTimeout = 10000,
                RequestTimeout = 10000,
                SharedLoginTimeout = 30000,
                TransactionTimeout = 600000
            };

            // These ServicePointManager members are static, so setting them applies process-wide
            // and not just to this instance.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Routes certificate checks through ValidateServerCertificate, which allows a host
            // name mismatch for terminal-domain certificates.
            var httpClientHandler = new HttpClientHandler { ServerCertificateCustomValidationCallback = ValidateServerCertificate };

            // The overall client timeout must cover a full transaction; each single request is
            // limited separately by a per-request cancellation token built from RequestTimeout.
            _httpClient = new HttpClient(httpClientHandler)
            {
                Timeout = TimeSpan.FromMilliseconds(TerminalConfiguration.TransactionTimeout)
            };
        }

        /// <inheritdoc />
        public override void Cancel()
        {
            // The finally block runs even when the not-connected exception is thrown, so the flag
            // is cleared and base.Cancel is called on every path before any exception propagates.
            try
            {
                if (!IsConnected)
                {
                    throw new ApplicationException("Not connected to terminal");
                }

                // Raised before the POST so that a concurrent PollTransactionStatus loop stops
                // sending polls until this request finishes.
                _isCancelPending = true;
                Debug(MethodInfo.GetClassAndMethod(), "Requesting cancellation");
                string url = ApiUrl + "/api/v1/cancel.json";
                // Authenticated cancel request; timeouts are reported under
                // TimeoutEventSource.Cancel, and the decoded response is not inspected.
                HttpPost<NullRequest, CancelResponse>(url, new NullRequest(), true, TimeoutEventSource.Cancel);
            }
            finally
            {
                _isCancelPending = false;
                base.Cancel();
            }
        }

        /// <inheritdoc />
        public override void Close()
        {
            // Closing only clears the local flag; nothing is sent to the terminal, since requests
            // are made per call over HTTP.
            Debug(MethodInfo.GetClassAndMethod(), "Closing...");

            if (!IsConnected)
            {
                Debug(MethodInfo.GetClassAndMethod(), "Connection already closed");
                return;
            }

            // Login state is left as it is; IsLoggedIn is cleared only by Logout.
            IsConnected = false;

            Debug(MethodInfo.GetClassAndMethod(), "Connection closed");
        }

        /// <inheritdoc />
        public override bool Connect()
        {
            // Returns true if already connected; otherwise the result is whether an
            // unauthenticated ping succeeded.
            string methodInfo = MethodInfo.GetClassAndMethod();

            Debug(methodInfo, "Connecting...");

            if (IsConnected)
            {
                Debug(methodInfo, "Connection already open");
                return true;
            }

            try
            {
                string url = ApiUrl + "/api/v1/ping.json";
                // Timeouts are reported under TimeoutEventSource.Connect, so OnTimeout may retry
                // the ping.
                PingResponse response = HttpGet<PingResponse>(url, false, TimeoutEventSource.Connect);
                // An empty body makes FromJson return null, so a missing reply counts as not
                // connected rather than as an error.
                IsConnected = response?.Ping ?? false;
                Debug(methodInfo, IsConnected ? "Connected" : "Connection failed");
            }
            catch (Exception ex)
            {
                // On an exception IsConnected is not assigned and stays false from the early
                // check, so the method returns false with the cause kept in LastError.
                LastError = ex;
                Debug(methodInfo, "Error: " + ex.Message);
            }

            return IsConnected;
        }

        /// <inheritdoc />
        public override List<DiscoveredTerminal> DiscoverTerminals(int timeout)
        {
            // Collects distinct terminals heard on the discovery port until the timeout (in
            // milliseconds) passes, then returns the list, which may be empty.
            List<DiscoveredTerminal> terminals = new List<DiscoveredTerminal>();

            Debug(MethodInfo.GetClassAndMethod(), "Discovering devices");

            // Start listening for broadcasts  
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, DiscoveryPort);
            // Binding the port fails if another socket already holds it; that exception is thrown
            // here, outside the try.
            using (UdpClient udpClient = new UdpClient(DiscoveryPort))
            try
            {
                // Wall-clock deadline; the loop stops on the first check after it passes.
                DateTime timeoutTime = DateTime.Now.AddMilliseconds(timeout);
                while (DateTime.Now < timeoutTime)
                {
                    try
                    {
                        // Each receive waits for the time left but never less than 200 ms, so the
                        // call can overrun the timeout by up to about 200 ms: with 5000 ms
                        // requested and 4900 ms gone, the last receive still waits 200 ms.
                        int timeRemaining = Math.Max(200, (int) (timeoutTime-DateTime.Now).TotalMilliseconds);
                        // A receive that times out throws, is caught below and stored in
                        // LastError, and the loop re-checks the deadline; LastError may therefore
                        // hold a socket timeout even when terminals were found.
                        udpClient.Client.ReceiveTimeout = timeRemaining;
                        // Blocks until a message returns on this socket from a remote host.
                        byte[] data = udpClient.Receive(ref endPoint);
                        // The endpoint passed by reference is overwritten with the sender's
                        // address, but the terminal's host and port come from the address inside
                        // the broadcast payload.
                        DiscoveredTerminal terminal = DecodeDiscoveryResponse(data);
                        // A null payload or an unusable address is skipped; malformed JSON instead
                        // throws from FromJson and is caught below, so one bad packet does not end
                        // discovery.
                        if (terminal == null)
                        {
                            continue;
                        }
                        // Terminals are keyed by host name, so repeated broadcasts from the same
                        // device keep only the first one heard.
                        if (terminals.FirstOrDefault(t => t.Hostname == terminal.Hostname) == null)
                        {
                            terminals.Add(terminal);
                        }
                    }
                    catch (Exception ex)
                    {
                        LastError = ex;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the receive loop; the partial list is still returned.
                LastError = ex;
            }
            finally
            {
                udpClient.Close();
            }

            return terminals;
        }

        /// <inheritdoc />
        public override bool Login()
        {
            // Succeeds without network traffic when already logged in; otherwise it needs an open
            // connection and a terminal that is not busy.
            string methodInfo = MethodInfo.GetClassAndMethod();

            Debug(methodInfo, "Logging in...");

            try
            {
                if (IsLoggedIn)
                {
                    Debug(methodInfo, "Already logged in");
                    return true;
                }

                if (!IsConnected)
                {
                    throw new ApplicationException("Not Connected");
                }

                string url = ApiUrl + "/api/v1/info.json";
                // Uses the same unauthenticated info endpoint as TerminalState, with timeouts
                // reported under TimeoutEventSource.Login.
                InfoResponse response = HttpGet<InfoResponse>(url, false, TimeoutEventSource.Login);
                // Printer presence and version are recorded before the busy check, so they are
                // updated even when login then fails because the terminal is busy.
                TerminalCapabilities.HasReceiptPrinter = response.HasPrinter ? TriState.True : TriState.False;
                TerminalVersion = response.Version;
                if (response.IsBusy)
                {
                    throw new ApplicationException("Terminal is busy");
                }

                // A false result only logs a warning and sets LastError, and login still succeeds;
                // an error text returned by the terminal throws from ConfigureTerminal instead and
                // makes login fail.
                if (!ConfigureTerminal())
                {
                    LastError = new ApplicationException("WARNING: Terminal configuration incomplete.");
                    Debug(methodInfo, "WARNING: Terminal configuration incomplete.");
                }

                IsLoggedIn = true;
                OnStatusUpdate(TransactionStatus.DisplayOnly, "LOGIN SUCCESSFUL");
                Debug(methodInfo, "Logged in");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including not connected and terminal busy, ends in the false return
                // below with the cause in LastError.
                LastError = ex;
                Debug(methodInfo, "Error: " + ex.Message);
            }

            Debug(MethodInfo.GetClassAndMethod(), "Failed");
            return false;
        }

        /// <inheritdoc />
        public override bool Logout()
        {
            // Purely local: clears the flag and raises a status update, and returns true whether
            // or not a session was active.
            Debug(MethodInfo.GetClassAndMethod(), "Logging off");

            if (!IsLoggedIn)
            {
                Debug(MethodInfo.GetClassAndMethod(), "Not logged in");
                return true;
            }

            IsLoggedIn = false;
            OnStatusUpdate(TransactionStatus.DisplayOnly, "LOGOUT SUCCESSFUL");

            Debug(MethodInfo.GetClassAndMethod(), "Logged out");

            return true;
        }

        /// <inheritdoc />
        public override bool ReconcileTotals()
        {
            // Starts an end-of-day close on the terminal and waits for its result through the same
            // polling used for sales.
            try
            {
                // Throws unless both connected and logged in; the exception becomes LastError and
                // a false result.
                CheckConnected();

                Clear();

                string url = ApiUrl + "/api/v1/close.json";
                // A fresh id is sent, but polling below uses the id that the terminal returns.
                CloseRequest data = new CloseRequest { Uuid = Guid.NewGuid() };

                CloseResponse response = HttpPost<CloseRequest, CloseResponse>(url, data, true, TimeoutEventSource.Reconcile);

                if (!response.Success)
                {
                    throw new ApplicationException("Unable to initiate reconciliation");
                }
                // The reconciliation outcome is the Success flag of the final polled response.
                return PollTransactionStatus(response.Uuid, TimeoutEventSource.Reconcile).Success;
            }
            catch (Exception ex)
            {
                LastError = ex;
            }
            return false;
        }

        /// <inheritdoc />
        internal override TransactionResult StartTransaction(string password)
        {
            // Any exception yields TransactionResult.Error with the cause in LastError, and the
            // finally block marks the transaction complete on every path.
            try
            {
                CheckConnected();

                // Update transaction record with status
                TransactionDetail.TransactionResult = TransactionResult.InProgress;
                // Marked in progress before any terminal call, so a failure below still leaves a
                // timestamped record.
                TransactionDetail.TransactionTime = DateTime.Now;

                // Authenticated settings read; GetSettings swallows failures into null, which is
                // reported here as unable to initiate.
                DeviceSettings settings = GetSettings();

                if (settings == null)
                {
                    throw new ApplicationException("Unable to initiate transaction");
                }

                // Merchant, terminal and currency values are taken from the terminal's own
                // settings so the transaction record carries them.
                TransactionDetail.MerchantId = settings.MerchantId.Right(7);
                TransactionDetail.TerminalId = settings.TerminalId;
                TransactionDetail.CurrencyCode = settings.CurrencyCode.PadLeft(4, '0').Right(3);

                // Checked only after the settings call, so an invalid type still costs one request
                // to the terminal.
                if (TransactionDetail.TransactionType == TransactionType.None)
                {
                    throw new ApplicationException("Invalid transaction type");
                }

                TransactionDetail.TransactionUuid = Guid.NewGuid();

                // Every type other than Sale, not just refunds, is posted to the refund endpoint.
                string operation = TransactionDetail.TransactionType == TransactionType.Sale ? "sale" : "refund";

                string url = ApiUrl + "/api/v1/" + operation + ".json";
                SaleRequest data = new SaleRequest
                {
                    Amount = TransactionDetail.Amount,
                    Uuid = TransactionDetail.TransactionUuid
                };

                // Authenticated POST with TimeoutEventSource.Transaction; the amount is sent as
                // held in TransactionDetail.
                SaleResponse response = HttpPost<SaleRequest, SaleResponse>(url, data, true, TimeoutEventSource.Transaction);

                if (!response.Success)
                {
                    throw new ApplicationException("Unable to initiate transaction");
                }

                /* Store transaction UUID as retrieved from the terminal - may not be the same as was sent! */
                TransactionDetail.TransactionUuid = response.Uuid;

                // Blocks until the terminal reports a final result, follow-up transactions
                // included, or until the session is cancelled.
                TransactionResponse pollResponse =
                    PollTransactionStatus(TransactionDetail.TransactionUuid, TimeoutEventSource.Transaction);

                // A response without detail, such as the synthetic one PollTransactionStatus
                // builds when cancelled, is reported as cancelling and returned as Void without
                // decoding.
                if (pollResponse.Detail == null)
                {
                    OnStatusUpdate(TransactionStatus.Cancelling, pollResponse.Description);
                    return TransactionResult.Void;
                }

                // Sets TransactionResult and the card and receipt fields from the final polled
                // response.
                DecodeTransactionResponse(pollResponse);

                if (pollResponse.Detail.OnlineAttempted)
                {
                    // Further detail is fetched only when the terminal says it tried to go online.
                    GetPostTransactionDetail();
                }

                return TransactionDetail.TransactionResult;
            }
            catch (Exception ex)
            {
                LastError = ex;
            }
            finally
            {
                TransactionDetail.IsComplete = true;
            }

            return TransactionResult.Error;
        }

        #region Web Commands

        /// <summary>
        ///     HTTP POST JSON
        /// </summary>
        /// <typeparam name="TInput">Input data type</typeparam>
        /// <typeparam name="TOutput">Output data type</typeparam>
        /// <param name="url">URL</param>
        /// <param name="data"><see cref="TInput" /> object containing input data</param>
        /// <param name="authenticated">Add credentials to request</param>
        /// <param name="timeoutEventSource">Event source reported to consumer</param>
        /// <returns>Returns <see cref="TOutput" /> object</returns>
        private TOutput HttpPost<TInput, TOutput>(string url, TInput data, bool authenticated, TimeoutEventSource timeoutEventSource)
            where TInput : class
            where TOutput : class
        {
            // Retry state covers the whole call: the attempt count and first-send time are passed
            // to OnTimeout, which decides whether another attempt is made.
            int timeoutAttempts = 0;
            DateTime commandIssuedTime = DateTime.Now;
            while (true)
            {
                try
                {
                    Debug(DebugLogType.Tx, url);

                    using CancellationTokenSource cts = CreateCancellationToken(TerminalConfiguration.RequestTimeout);

                    // A new request message is built on each pass because an HttpRequestMessage
                    // cannot be sent twice.
                    HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url);

                    if (authenticated)
                    {
                        // Basic authentication: the configured user name and password joined by a
                        // colon, ASCII-encoded and then Base64-encoded.
                        byte[] credentialsByteArray =
                            Encoding.ASCII.GetBytes(
                                TerminalConfiguration.Username + ":" + TerminalConfiguration.Password);
                        httpRequestMessage.Headers.Authorization =
                            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentialsByteArray));
                    }

                    // The body is serialised to JSON bytes and decoded back to a string so it can
                    // be logged and sent as UTF-8 application/json content.
                    string input = Encoding.UTF8.GetString(ToJson(data));
                    Debug(DebugLogType.Tx, input);

                    httpRequestMessage.Content = new StringContent(input, Encoding.UTF8, "application/json");

                    // Blocking on Result wraps failures in AggregateException, which is why the
                    // catch below inspects InnerException.
                    HttpResponseMessage httpResponseMessage = _httpClient.SendAsync(httpRequestMessage, cts.Token).Result;

                    Debug(DebugLogType.Rx, httpResponseMessage.Content.ReadAsStringAsync().Result);

                    // The body is read a second time as bytes for deserialisation; an empty body
                    // yields null.
                    return FromJson<TOutput>(httpResponseMessage.Content.ReadAsByteArrayAsync().Result);
                }
                catch (AggregateException aggregateException)
                {
                    // Only a cancellation (the per-request timeout) or an HTTP transport failure
                    // is offered to OnTimeout; a true result sends the request again, and all
                    // other errors are rethrown unchanged.
                    if ((aggregateException.InnerException is TaskCanceledException ||
                         aggregateException.InnerException is HttpRequestException))
                    {
                        if (OnTimeout(timeoutEventSource, ++timeoutAttempts, commandIssuedTime))
                        {
                            continue;
                        }
                    }
                    throw;
                }
            }
        }

        /// <summary>
        ///     HTTP GET (and return object from JSON response)
        /// </summary>
        /// <typeparam name="T">Expected data type to be returned</typeparam>
        /// <param name="url">URL</param>
        /// <param name="authenticated">Add credentials to request</param>
        /// <param name="timeoutEventSource">Event Source reported to consumer</param>
        /// <returns>Populated <see cref="T:T" /> object</returns>
        private T HttpGet<T>(string url, bool authenticated, TimeoutEventSource timeoutEventSource = TimeoutEventSource.None) where T : class
        {
            // Same request and retry scheme as HttpPost, without a body; the timeout source
            // defaults to None for callers that have no event to report.
            int timeoutAttempts = 0;
            DateTime commandIssuedTime = DateTime.Now;
            while (true)
            {
                try
                {
                    Debug(DebugLogType.Tx, url);

                    using CancellationTokenSource cancellationTokenSource = CreateCancellationToken(TerminalConfiguration.RequestTimeout);

                    // A new message is needed on each retry because a request instance is sent
                    // only once.
                    HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);

                    /* Optionally use this method if supporting basic authentication as per manufacturer's required approach */
                    if (authenticated)
                    {
                        // Same Basic credential scheme as HttpPost.
                        byte[] credentialsByteArray =
                            Encoding.ASCII.GetBytes(
                                TerminalConfiguration.Username + ":" + TerminalConfiguration.Password);
                        httpRequestMessage.Headers.Authorization =
                            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentialsByteArray));
                    }

                    // Result blocks the calling thread, and any failure arrives wrapped in
                    // AggregateException.
                    HttpResponseMessage httpResponseMessage = _httpClient.SendAsync(httpRequestMessage, cancellationTokenSource.Token).Result;

                    Debug(DebugLogType.Rx, httpResponseMessage.Content.ReadAsStringAsync().Result);

                    // Decoding problems throw ApplicationException from FromJson; that is not an
                    // AggregateException, so it is never retried.
                    return FromJson<T>(httpResponseMessage.Content.ReadAsByteArrayAsync().Result);
                }
                catch (AggregateException aggregateException)
                {
                    // Cancellation and transport errors go to OnTimeout together with the running
                    // attempt count; anything else propagates.
                    if ((aggregateException.InnerException is TaskCanceledException ||
                         aggregateException.InnerException is HttpRequestException))
                    {
                        /* If a timeout is triggered, then check whether we should start polling */
                        if (OnTimeout(timeoutEventSource, ++timeoutAttempts, commandIssuedTime))
                        {
                            continue;
                        }
                    }
                    throw;
                }
            }
        }
        #endregion

        #region Utility Methods

        /// <summary>
        ///     Validates the terminal certificate; the chain must be valid, and a host name mismatch is only
        ///     accepted for terminal certificates issued under the terminal domain (e.g. when addressed by IP)
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Callback handed to HttpClientHandler; it returns whether the TLS handshake may
            // proceed.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // SslPolicyErrors is a flags value, so a name mismatch combined with a chain error is
            // not equal to RemoteCertificateNameMismatch alone and is rejected here.
            if (sslPolicyErrors != SslPolicyErrors.RemoteCertificateNameMismatch || cert == null)
            {
                return false;
            }

            // The certificate's DNS name must be the terminal domain itself or end in a dot
            // followed by it; for example a device subdomain passes, while a name that merely ends
            // in the same letters without the dot does not.
            string dnsName = new X509Certificate2(cert).GetNameInfo(X509NameType.DnsName, false);
            return dnsName != null &&
                   (dnsName.Equals("kineticsmart.com", StringComparison.OrdinalIgnoreCase) ||
                    dnsName.EndsWith(".kineticsmart.com", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        ///     Check terminal is connected and logged in
        /// </summary>
        private void CheckConnected()
        {
            // Connection is checked first, so an unconnected terminal reports Not Connected even
            // when the login flag is also false.
            if (!IsConnected)
            {
                throw new ApplicationException("Not Connected");
            }

            if (!IsLoggedIn)
            {
                throw new ApplicationException("Not Logged In");
            }
        }

        /// <summary>
        ///     Configure the terminal to respond as per the supplied settings
        /// </summary>
        /// <returns>Returns true on success, otherwise false</returns>
        private bool ConfigureTerminal()
        {
            // Called from Login; the same settings endpoint is read by GetSettings with a GET.
            string url = ApiUrl + "/api/v1/settings.json";

            // Turning on-terminal receipts off asks the terminal to return to idle, and to force
            // that return, after each transaction; turning them on asks for neither.
            SettingsRequest data = new SettingsRequest
            {
                PrintReceiptsOnTerminal = TerminalConfiguration.PrintReceiptsOnTerminal,
                ReturnToIdle = !TerminalConfiguration.PrintReceiptsOnTerminal,
                ForceReturnToIdle = !TerminalConfiguration.PrintReceiptsOnTerminal
            };

            // Authenticated POST; timeouts are reported under TimeoutEventSource.Login.
            SettingsResponse response = HttpPost<SettingsRequest, SettingsResponse>(url, data, true, TimeoutEventSource.Login);

            // An error text from the terminal is raised as an exception, which Login turns into a
            // failed login.
            if (response.Error.IsNotEmpty())
            {
                throw new ApplicationException(response.Error);
            }

            // True only when the terminal confirms all three settings were updated; any one not
            // updated gives false and a login warning.
            return response.ReturnToIdleUpdated && response.ForceReturnToIdleUpdated &&
                   response.PrintReceiptsOnTerminalUpdated;
        }

        /// <summary>
        ///     Decoded data returned from a response to a terminal discovery command.
        /// </summary>
        /// <param name="data">Data from UDP response</param>
        /// <returns>Populated <see cref="DiscoveredTerminal" /> object</returns>
        private DiscoveredTerminal DecodeDiscoveryResponse(byte[] data)
        {
            // Malformed JSON throws here and is handled by the discovery loop; an empty packet
            // gives null.
            DiscoveryResponse response = FromJson<DiscoveryResponse>(data);

            if (response == null)
            {
                return null;
            }

            if (!Uri.TryCreate(response.Address, UriKind.Absolute, out Uri uriResult))
            {
                return null;
            }

            return new DiscoveredTerminal
            {
                Name = response.Name,
                Hostname = uriResult.Host,
                Port = uriResult.Port,
                SerialNumber = response.Id
            };
        }

        /// <summary>
        ///     Decode response from terminal and update transaction object
        /// </summary>
        /// <param name="response">Terminal response, as issued by polling the final transaction outcome</param>
        private void DecodeTransactionResponse(TransactionResponse response)
        {
            // Expects response.Detail to be non-null; StartTransaction checks that before calling.
            TransactionDetail.TransactionResult = GetTransactionResult(response);
            // An EMV authorised amount, when present, replaces the requested amount so the record
            // holds what the card actually authorised.
            if (!string.IsNullOrWhiteSpace(response.Detail.EmvAuthorisedAmount))
            {
                TransactionDetail.Amount = response.Detail.EmvAuthorisedAmount.ToInt();
            }
            TransactionDetail.ReceiptNumber =
                response.Detail.MessageNumber.ToInt();
            // The authorisation code is the response text with the AUTH CODE: prefix removed, so
            // AUTH CODE:123456 becomes 123456.
            TransactionDetail.AuthorisationCode =
                response.Detail.ResponseText?.Replace("AUTH CODE:", "");
            // Falls back to the upper-cased result when there is no response text, so approved
            // becomes APPROVED.
            TransactionDetail.AuthorisationMessage =
                response.Detail.ResponseText ?? response.Detail.Result?.ToUpper();
            TransactionDetail.IsPinOk = response.Detail.VerifiedByPin;
            TransactionDetail.CardInputMethod = GetCardInputMethod(response);
            // Uses the account number when present, otherwise the EMV track 2 equivalent.
            TransactionDetail.CardNumber =
                response.Detail.AccountNumber ?? response.Detail.EmvTrack2Equivalent;
            TransactionDetail.CardType =
                GetCardType(response.Detail.CardNetwork, response.Detail.NetworkType);
            // Network and card type joined with a space and trimmed, so a missing part leaves no
            // stray space.
            TransactionDetail.CardDescription =
                (response.Detail.CardNetwork + " " + response.Detail.NetworkType).SafeTrim()
                .ToProper();
            TransactionDetail.ExpiryDate = response.Detail.CardExpiry.ReverseXXYY();
            TransactionDetail.ApplicationId = response.Detail.EmvIccApplicationId;
            TransactionDetail.ApplicationCryptogram = response.Detail.EmvAppCryptogram;
            TransactionDetail.PanSequenceNumber = response.Detail.EmvPanSequenceNumber;
        }

        /// <summary>
        ///     Convenience method to retrieve merchant ID and terminal ID required for print data
        /// </summary>
        /// <returns>Populated <see cref="DeviceSettings" /> object</returns>
        private DeviceSettings GetSettings()
        {
            // Any failure is stored in LastError and returned as null, which StartTransaction
            // treats as unable to initiate.
            try
            {
                string url = ApiUrl + "/api/v1/settings.json";
                return HttpGet<DeviceSettings>(url, true, TimeoutEventSource.Transaction);
            }
            catch (Exception ex)
            {
                LastError = ex;
            }
            return null;
        }

        /// <summary>
        ///     Poll a transaction result
        /// </summary>
        /// <param name="uuid">UUID of the transaction to poll</param>
        /// <param name="timeoutEventSource">Event source reported to consumer</param>
        /// <returns>Final <see cref="TransactionResponse" /> from the terminal</returns>
        private TransactionResponse PollTransactionStatus(Guid uuid, TimeoutEventSource timeoutEventSource)
        {
            // The attempt count and start time span the whole polling session, including follow-up
            // transactions, so OnTimeout sees total elapsed time and not the time for each poll.
            int timeoutAttempts = 0;
            DateTime commandIssuedTime = DateTime.Now;
            string lastStatus = string.Empty;
            // The id is formatted with the D specifier (hyphenated, no braces), the same form
            // replaced later in the response text.
            string url = $"{ApiUrl}/api/v1/transaction.json?uuid={uuid:D}";

            Debug(DebugLogType.Tx, url);

            // Credentials are encoded once and reused for every poll, so changes to the user name
            // or password during polling are not picked up.
            string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(
                TerminalConfiguration.Username + ":" + TerminalConfiguration.Password));

            string lastResponse = string.Empty;

            // Ends when the session is cancelled; a final result returns from inside the loop
            // instead.
            while (!IsCancelled)
            {
                try
                {
                    // Holds polling while Cancel's POST is in flight so the two requests do not
                    // overlap.
                    while (_isCancelPending)
                    {
                        Thread.Sleep(100);
                    }

                    // Each poll builds a new request because a message instance is sent only once.
                    HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                    httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                        "Basic",
                        credentials);

                    using CancellationTokenSource cancellationTokenSource = CreateCancellationToken(TerminalConfiguration.RequestTimeout);

                    // Per-poll timeout from RequestTimeout; failures arrive as AggregateException.
                    HttpResponseMessage response =
                        _httpClient.SendAsync(httpRequestMessage, cancellationTokenSource.Token).Result;

                    string responseText = response.Content.ReadAsStringAsync().Result;

                    /* Strip the card verification value from the response */
                    if (responseText.Contains("card_verification_value"))
                    {
                        // Removes only the first card verification value: it finds the colon after
                        // the key, the next comma or closing brace, and the quotes in between,
                        // then deletes the text inside the quotes, so
                        // "card_verification_value":"123", becomes "card_verification_value":"",.
                        int cvvTokenPos = responseText.IndexOf("card_verification_value", StringComparison.Ordinal);
                        int cvvDataPosStart = responseText.IndexOf(':', cvvTokenPos);
                        if (cvvDataPosStart != -1)
                        {
                            int cvvDataPosEnd = responseText.IndexOfAny(new[] { ',', '}' }, cvvDataPosStart);
                            int cvvDataStart = responseText.IndexOf('"', cvvDataPosStart);
                            // The pre-increment moves the start past the opening quote so that
                            // only the characters inside the quotes are removed.
                            int cvvDataEnd = responseText.IndexOf('"', ++cvvDataStart);
                            // The quotes must lie after the colon and before the terminator;
                            // otherwise, for example with an unquoted value, the text is left as
                            // it is.
                            if (cvvDataPosStart < cvvDataStart && cvvDataStart < cvvDataEnd && cvvDataEnd < cvvDataPosEnd)
                            {
                                responseText = responseText.Remove(cvvDataStart, cvvDataEnd - cvvDataStart);
                            }
                        }
                    }

                    // Logs only when the body changes, so repeated identical polls do not fill the
                    // receive log.
                    if (responseText != lastResponse)
                    {
                        lastResponse = responseText;
                        Debug(DebugLogType.Rx, responseText);
                    }

                    /* CRUDE MEASURE TO BRING UUID INTO JSON FORMAT */
                    responseText = responseText.Replace($"{uuid:D}", TransactionResponse.ResultDetailName);

                    // Every occurrence of the id text is replaced with
                    // TransactionResponse.ResultDetailName, giving the fixed data contract a
                    // member name it can map, before decoding.
                    byte[] data = Encoding.UTF8.GetBytes(responseText);

                    TransactionResponse decodedResponse = FromJson<TransactionResponse>(data);

                    // Status updates are raised only on a change of status text, not on every
                    // poll.
                    if (decodedResponse.Status != lastStatus)
                    {
                        lastStatus = decodedResponse.Status;
                        OnStatusUpdate(GetStatusType(decodedResponse.Status), decodedResponse.Status);
                    }

                    if (decodedResponse.Success)
                    {
                        // A successful response without a follow-up id is final; one with a
                        // follow-up id switches polling to that id, records it, and carries on
                        // without ending the session.
                        if (decodedResponse.Detail.FollowUpTxnUuid == null)
                        {
                            return decodedResponse;
                        }

                        uuid = decodedResponse.Detail.FollowUpTxnUuid.Value;
                        TransactionDetail.FollowOnTransactionUuids.Add(uuid);
                        url = $"{ApiUrl}/api/v1/transaction.json?uuid={uuid:D}";
                    }
                }
                catch (AggregateException aggregateException)
                {
                    // A poll timeout or transport error goes to OnTimeout; continuing skips the
                    // sleep below, so the next poll is sent at once.
                    if (aggregateException.InnerException is TaskCanceledException || aggregateException.InnerException is HttpRequestException)
                    {
                        if (OnTimeout(timeoutEventSource, ++timeoutAttempts, commandIssuedTime))
                        {
                            continue;
                        }
                    }
                    throw;
                }

                // Waits between polls, including when a success response has just switched polling
                // to a follow-up id.
                Thread.Sleep(TerminalConfiguration.PollFrequency);
            }

            // Synthetic result for a cancelled session: Success is true but Detail is null, which
            // StartTransaction reports as Void.
            return new TransactionResponse
            {
                Description = "Transaction session cancelled",
                Status = "Cancelled",
                Success = true
            };
        }

        /// <summary>
        ///     Deserialise an object from JSON data
        /// </summary>
        /// <typeparam name="T">Object type to stream from data</typeparam>
        /// <param name="data">JSON data</param>
        /// <returns>Populated object of type T</returns>
        private T FromJson<T>(byte[] data) where T : class
        {
            // Shared decoder for HTTP bodies and UDP packets: null or empty input gives null, and
            // any decoding failure is rethrown wrapped in ApplicationException.
            try
            {
                if (data == null || data.Length == 0)
                {
                    return default;
                }
                using (MemoryStream stream = new MemoryStream(data))
                {
                    // DataContractJsonSerializer maps members by their data contract names, which
                    // is why PollTransactionStatus renames the dynamic id key first.
                    DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(T));
                    return (T) deserializer.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error deserialising T", ex);
            }
        }

        /// <summary>
        ///     Serialise an object to JSON data
        /// </summary>
        /// <param name="data">Populated object of type T</param>
        /// <typeparam name="T">Object type to serialise</typeparam>
        /// <returns>Byte array containing serialised data</returns>
        private byte[] ToJson<T>(T data) where T : class
        {
            // Unlike FromJson, a failure here is not thrown: it is stored in LastError and null is
            // returned.
            try
            {
                if (data == null)
                {
                    return null;
                }
                using (MemoryStream stream = new MemoryStream())
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                    serializer.WriteObject(stream, data);
                    return stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                LastError = new ApplicationException("Error serialising T", ex);
                return null;
            }
        }

        /// <summary>
        ///     Decode the ways in which the card was entered into the terminal
        /// </summary>
        /// <param name="response">Terminal response, as issued by polling the final transaction outcome</param>
        /// <returns><see cref="CardInputMethod" /> as reported by POS</returns>
        private static CardInputMethod GetCardInputMethod(TransactionResponse response)
        {
            // Maps the terminal's entry method; unknown or missing values fall back to the
            // contactless flag, then to Unknown.
            switch (response.Detail.DataSource)
            {
                case "swipe":
                    return CardInputMethod.Swiped;
                case "insert":
                    return CardInputMethod.Chip;
                case "tap":
                    return CardInputMethod.Contactless;
                case "manual":
                    return CardInputMethod.Keyed;
                default:
                    if (response.Detail.IsContactless)
                    {
                        return CardInputMethod.Contactless;
                    }
                    return CardInputMethod.Unknown;
            }
        }

        /// <summary>
        ///     Translates the card type, as returned from the terminal to <see cref="CardType" />
        /// </summary>
        /// <param name="cardNetwork">The card network (determined by card issuer) as reported by the terminal</param>
        /// <param name="cardType">The card type (credit, debit or debit/credit)</param>
        /// <returns>Card type as required by POS</returns>
        private static CardType GetCardType(string cardNetwork, string cardType)
        {
            // A null or unlisted network gives Unknown.
            switch (cardNetwork)
            {
                case "visa":
                    // For Visa, any type other than credit or electron, including none, is treated
                    // as Visa debit.
                    switch (cardType)
                    {
                        case "credit":
                            return CardType.Visa;
                        case "electron":
                            return CardType.Electron;
                        default:
                            return CardType.VisaDebit;
                    }
                case "mastercard":
                    // Mastercard is credit only for an exact credit match; every other type counts
                    // as debit.
                    if (cardType == "credit")
                    {
                        return CardType.Mastercard;
                    }
                    return CardType.MastercardDebit;
                case "maestro":
                    return CardType.Maestro;
                case "amex":
                    return CardType.AmericanExpress;
                case "diners":
                    return CardType.Diners;
                case "discover":
                    return CardType.Discover;
                default:
                    return CardType.Unknown;
            }
        }

        /// <summary>
        ///     Translates the terminal status from the terminal to enumeration required by caller
        /// </summary>
        /// <param name="status">Transaction status as reported by the terminal</param>
        /// <returns><see cref="TransactionStatus" /> as required by POS</returns>
        private static TransactionStatus GetStatusType(string status)
        {
            // Exact, case-sensitive matches against the terminal's display text; any other text is
            // passed on as display-only.
            switch (status)
            {
                case "Enter tip amount":
                    return TransactionStatus.AwaitingCustomerInput;
                case "EMV: Prompt card insert":
                    return TransactionStatus.InsertCard;
                case "EMV: Card read OK":
                    return TransactionStatus.CardAccepted;
                case "EMV: Authorizing, please wait":
                case "EMV: Sending transaction...":
                    return TransactionStatus.Authorising;
                default:
                    return TransactionStatus.DisplayOnly;
            }
        }

        /// <summary>
        /// Translates the transaction result returned from the terminal to enumeration required by POS
        /// </summary>
        /// <param name="response">Terminal response, as issued by polling the final transaction outcome</param>
        /// <returns><see cref="TransactionResult"/> as required by POS</returns>
        private static TransactionResult GetTransactionResult(TransactionResponse response)
        {
            // A missing detail or result is treated as cancelled, so it maps to Void.
            string resultCode = response.Detail?.Result ?? "cancelled";
            switch (resultCode)
            {
                case "cancelled":
                    return TransactionResult.Void;
                case "declined":
                    return TransactionResult.Declined;
                case "approved":
                    return TransactionResult.Authorised;
                default:
                    // An unrecognised result counts as declined if the card declined it; otherwise
                    // the checks below decide.
                    if (response.Detail != null && response.Detail.DeclinedByCard)
                    {
                        return TransactionResult.Declined;
                    }
                    break;
            }

            // The voided flag is only reached for unrecognised results, so an approved result that
            // is also voided still returns Authorised above.
            if (response.Detail != null && response.Detail.IsVoided)
            {
                return TransactionResult.Void;
            }

            // Last resort on the response code: for example result error with code 05 gives
            // Declined, and with no code gives Error.
            switch (response.Detail?.ResponseCode)
            {
                case "00":
                    return TransactionResult.Authorised;
                case "04":
                    return TransactionResult.KeepCard;
                case "05":
                    return TransactionResult.Declined;
                default:
                    return TransactionResult.Error;
            }
        }
        #endregion

        #region IDisposable

        /// <inheritdoc />
        public override void Dispose()
        {
            // Disposing the HttpClient also disposes the handler it was built with, so any later
            // request from this instance throws ObjectDisposedException.
            _httpClient.Dispose();
        }

        #endregion
    }
}
