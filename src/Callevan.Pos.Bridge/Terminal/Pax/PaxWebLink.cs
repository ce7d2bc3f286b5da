/*
 * Drives a payment terminal over HTTPS with bearer-token requests. Pair obtains a terminal id and
 * a token. Connect judges reachability with Net.IsPortOpen. Login confirms the token with a status
 * request. StartTransaction posts a sale or refund and then polls until the terminal reports
 * completion. CheckConnected demands both IsConnected and IsLoggedIn, and every request after
 * pairing sends TerminalConfiguration.Username as the tid query value and Password as the bearer
 * token, so the calls must run in that order. Each HTTP helper blocks on the async client, retries
 * transport errors and per-request timeouts through OnTimeout, and returns a PaxHttpResponse-based
 * object carrying the status code and body. Cancel and the polling loop share the _isCancelPending
 * flag, and a rejected signature triggers a reversal that is polled the same way.
 */
using Callevan.Pos.Bridge.Terminal.Pax;
using Callevan.Pos.Bridge.Utility;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Callevan.Pos.Bridge.Terminal
{
    /// <summary>
    /// Terminal driver declared as an ad hoc connection that requires pairing; all traffic goes
    /// through one HttpClient to the configured host and port.
    /// </summary>
    public class PaxWebLink : TerminalBase
    {

        #region Constants

        /// <summary>
        /// Default value placed in TerminalConfiguration.Port by the constructor; it is internal so
        /// other code in the assembly can use the same number.
        /// </summary>
        internal const int AutoDetectPort = 8080;

        /// <summary>
        /// Body the terminal sends with a 404 from the status endpoint; Login accepts that exact
        /// text, compared ignoring case, as a successful check.
        /// </summary>
        const string StatusUnavailable = "Status not available";
        /// <summary>
        /// Query keys. The pairing code is sent only by Pair. tid carries the paired serial number,
        /// or the pairing device id during pairing. disablePrinting is the negation of
        /// PrintReceiptsOnTerminal, and uti selects the transaction to poll.
        /// </summary>
        const string QueryPairing = "pairingCode";
        const string QueryTid = "tid";
        const string QueryDisablePrinting = "disablePrinting";
        const string QueryUti = "uti";

        #endregion

        #region Fields

        /// <summary>
        /// Set by Cancel while its delete request is in flight. PollTransactionStatus waits on it
        /// in 100 ms steps so a poll does not overlap the cancel request, and Cancel's finally
        /// block clears it even when the request throws.
        /// </summary>
        bool _isCancelPending = false;
        /// <summary>
        /// One client for the object's lifetime, built in the constructor around the handler with
        /// the certificate callback and released in Dispose; every request method sends through it.
        /// </summary>
        readonly HttpClient _httpClient;

        #endregion

        #region Terminal Base Settings

        /// <summary>
        /// Reported as Unknown in every case; this class never queries the terminal for its state.
        /// </summary>
        public override TerminalState TerminalState => TerminalState.Unknown;

        #endregion

        #region Properties

        /// <summary>Build the full uri of the terminal API base using the configuration host name and port</summary>
        string ApiUrl => $"https://{ TerminalConfiguration.Hostname }:{ TerminalConfiguration.Port }";

        #endregion

        #region Cancel

        /// <summary>Send a cancel request to the PED during a transaction</summary>
        public override void Cancel()
        {

            // The finally block runs even when the not-connected check throws, so the flag is
            // cleared and base.Cancel is called before the exception leaves. A non-200 reply from
            // the delete is only recorded in LastError and is not thrown.
            try
            {

                // Check connection
                if (!IsConnected) throw new ApplicationException("Not connected to terminal");

                // Set the flag so that a request can be sent quickly before the transaction poll delay
                _isCancelPending = true;

                // Log
                Debug(MethodInfo.GetClassAndMethod(), "Requesting cancellation");

                // Build the uri
                Uri uri = Net.AddQuery(new Uri($"{ ApiUrl }/POSitiveWebLink/1.0.0/rest/transaction"),
                    QueryTid, TerminalConfiguration.Username);

                // Do the delete request
                var response = HttpDeleteSimple(uri, true, TimeoutEventSource.Cancel);

                // Act on response
                if (response.StatusCode != HttpStatusCode.OK) LastError = new ApplicationException($"Cancellation error: { response.ResponseBody }");

            }
            finally
            {
                // Ensure flag is reset
                _isCancelPending = false;

                // Call the base class 
                base.Cancel();
            }

        }

        #endregion

        #region Close

        /// <summary>Close the connection</summary>
        public override void Close()
        {

            // No request reaches the terminal. Closing only clears IsConnected, after which
            // StartTransaction and Cancel refuse to run until Connect succeeds again.
            Debug(MethodInfo.GetClassAndMethod(), "Closing...");

            // Ensure we are connected
            if (!IsConnected)
            {
                Debug(MethodInfo.GetClassAndMethod(), "Connection already closed");
                // Returns before touching any state, so a second call only logs.
                return;
            }

            // Terminal doesn't support close

            // Clear connection flag
            IsConnected = false;

            // Log
            Debug(MethodInfo.GetClassAndMethod(), "Connection closed");

        }

        #endregion

        #region Connect

        /// <summary>Open the connection</summary>
        public override bool Connect()
        {

            // Log
            string method = MethodInfo.GetClassAndMethod();
            Debug(method, "Connecting...");

            // Check connection
            if (IsConnected)
            {
                Debug(method, "Connection already open");
                return true;
            }

            // A false result is turned into an exception so that a refused port and a thrown error
            // both end the same way: LastError is stored and false is returned, and nothing is
            // thrown to the caller.
            try
            {

                // Check if port is open
                IsConnected = Net.IsPortOpen(TerminalConfiguration.Hostname, TerminalConfiguration.Port, TerminalConfiguration.LoginTimeout);

                // Debug
                Debug(method, IsConnected ? "Connected" : "Connection failed");

                // Check connected
                if (!IsConnected) throw new ApplicationException("Device not responding");

            }
            catch (Exception ex)
            {
                // Store exception
                LastError = ex;
                Debug(method, $"Error: { ex.Message }");
            }

            // Return result
            return IsConnected;

        }

        #endregion

        #region Login

        /// <summary>
        /// Confirms the stored token by asking the terminal for the last transaction status. No
        /// session is opened, so success only sets IsLoggedIn and shows a display message.
        /// </summary>
        public override bool Login()
        {

            // Log
            string method = MethodInfo.GetClassAndMethod();
            Debug(method, "Logging in...");

            // Accepted replies are 200, or 404 whose body equals StatusUnavailable ignoring case.
            // For example, a 404 with "status not available" passes, a 404 with any other or null
            // body fails, and a 401 always fails. A failing body becomes the exception message,
            // lands in LastError, and makes the method return false.
            try
            {

                // Check connection
                if (IsLoggedIn)
                {
                    Debug(method, "Already logged in");
                    return true;
                }    

                // Open the connection
                if (!IsConnected) throw new ApplicationException("Not Connected");

                // Build the uri
                Uri uri = Net.AddQuery(new Uri($"{ ApiUrl }/POSitiveWebLink/1.0.0/rest/status"),
                    QueryTid, TerminalConfiguration.Username);

                // Do the status request (will return 404 if the last transaction has been deleted/cancelled (which is okay)!?)
                var response = HttpGetSimple(uri, true, TimeoutEventSource.Login);

                // Act on response
                if (response.StatusCode != HttpStatusCode.OK &&
                    (response.StatusCode != HttpStatusCode.NotFound ||
                     response.ResponseBody?.Equals(StatusUnavailable, StringComparison.InvariantCultureIgnoreCase) != true)) throw new ApplicationException(response.ResponseBody);

                // Flag logged in
                IsLoggedIn = true;

                // Show
                OnStatusUpdate(TransactionStatus.DisplayOnly, "LOGIN SUCCESSFUL");

                // Log
                Debug(method, "Logged in");
                return true;

            }
            catch (Exception ex)
            {
                // This also catches an AggregateException rethrown by HttpGetSimple when OnTimeout
                // declines another attempt, so IsLoggedIn stays false.
                LastError = ex;
                Debug(method, $"Error: { ex.Message }");
            }

            Debug(method, "Failed");
            return false;

        }

        #endregion

        #region Logout

        /// <summary>
        /// Only clears IsLoggedIn and raises a display message. No request is sent, and true is
        /// returned whether or not a login was active.
        /// </summary>
        public override bool Logout()
        {

            // Log
            Debug(MethodInfo.GetClassAndMethod(), "Logging off");

            // Clear flag and return
            if (!IsLoggedIn)
            {
                Debug(MethodInfo.GetClassAndMethod(), "Not logged in");
                return true;
            }
            IsLoggedIn = false;

            // Raised only when a login was actually active; the early return above skips this
            // message.
            OnStatusUpdate(TransactionStatus.DisplayOnly, "LOGOUT SUCCESSFUL");

            Debug(MethodInfo.GetClassAndMethod(), "Logged out");
            return true;

        }

        #endregion

        #region Pair

        /// <summary>Pair with the terminal and store its serial number and auth token</summary>
        public override bool Pair(string pairingDeviceId, string pairingCode)
        {

            // Log
            string method = MethodInfo.GetClassAndMethod();
            Debug(method, "Pairing...");

            // The request carries no bearer token because none exists before pairing. The nested
            // Net.AddQuery calls put both the device id, under tid, and the pairing code on the
            // same uri.
            try
            {
                // Build the uri
                Uri uri = Net.AddQuery(Net.AddQuery(new Uri($"{ ApiUrl }/POSitiveWebLink/1.0.0/rest/pair"),
                    QueryTid, pairingDeviceId), QueryPairing, pairingCode);

                // Do the get request
                var response = HttpGet<PairResponse>(uri, false, TimeoutEventSource.Connect);

                // Act on response
                if (response.StatusCode != HttpStatusCode.OK) throw new ApplicationException(response.ResponseBody);

                // Store username and password
                TerminalConfiguration.Username = response.SerialNumber;
                // The serial number becomes Username and the token becomes Password. Login,
                // Cancel, polling and each transaction post send these two values as tid and
                // bearer token.
                TerminalConfiguration.Password = response.AuthToken;

                return true;

            }
            catch (Exception ex)
            {
                // The credentials are assigned only after the status check, so a failed pairing
                // leaves the stored Username and Password unchanged.
                LastError = ex;
                Debug(method, $"Error: { ex.Message }");
            }

            // Default return
            return false;

        }

        #endregion

        #region Start Transaction

        /// <summary>
        /// Runs one sale or refund end to end: validate, post, poll to completion, decode, then
        /// handle any signature check. The finally block marks IsComplete on every path. An
        /// exception returns Error with its cause in LastError.
        /// </summary>
        internal override TransactionResult StartTransaction(string password)
        {

            try
            {

                // Must be pre-authenticated
                CheckConnected();

                // Set status
                TransactionDetail.TransactionResult = TransactionResult.InProgress;
                // The result and time are set before the type check, so a rejected type still
                // leaves InProgress and a timestamp on TransactionDetail while Error is returned.
                TransactionDetail.TransactionTime = DateTime.Now;

                // Must be a valid type
                if (TransactionDetail.TransactionType == TransactionType.None) throw new ApplicationException("Invalid transaction type");

                // Build the uri
                Uri uri = Net.AddQuery(Net.AddQuery(new Uri($"{ ApiUrl }/POSitiveWebLink/1.1.0/rest/transaction"),
                    QueryTid, TerminalConfiguration.Username), QueryDisablePrinting, !TerminalConfiguration.PrintReceiptsOnTerminal);
                // disablePrinting takes the negation of PrintReceiptsOnTerminal. With the
                // constructor's default of false, the value sent is true.
                Debug(DebugLogType.Tx, uri.ToString());

                // Any type other than Sale is sent as REFUND; None was rejected above, so no other
                // type reaches this point as an invalid value.
                var request = new TransactionRequest
                {
                    TransType = TransactionDetail.TransactionType == TransactionType.Sale ? "SALE" : "REFUND",
                    AmountTrans = TransactionDetail.Amount
                };

                // Make the request to start a transaction
                var response = HttpPost<TransactionRequest, TransactionResponse>(uri, request, true, TimeoutEventSource.Transaction);

                // Act on initial response
                if (response.StatusCode == HttpStatusCode.PartialContent) throw new ApplicationException("Transaction in progress.");
                // Only 201 Created proceeds. A 200 reply, which HttpPost still deserialises, is
                // refused here with its body in the message. The returned Uti must parse as a
                // Guid, or the FormatException ends the method with Error.
                if (response.StatusCode != HttpStatusCode.Created) throw new ApplicationException($"Unable to initiate transaction. { response.ResponseBody }");

                // Store reference
                TransactionDetail.TransactionUuid = Guid.Parse(response.Uti);

                // Poll for result
                var result = PollTransactionStatus(TransactionDetail.TransactionUuid, TimeoutEventSource.Transaction);

                // Test for cancellation
                if (result.TransCancelled == true)
                {
                    // PollTransactionStatus returns a reply flagged cancelled when IsCancelled
                    // stops its loop, or the terminal itself may report one. Either way Void is
                    // returned without decoding.
                    OnStatusUpdate(TransactionStatus.Cancelling, "Cancelled");
                    return TransactionResult.Void;
                }

                // Extract response into local properties
                DecodeTransactionResponse(result);

                // Check for signature
                GetPostTransactionDetail();
                // A signature is checked here only when the terminal is not printing receipts. The
                // caller confirms through OnConfirmationRequest, and a refusal posts a reversal.
                if (!TerminalConfiguration.PrintReceiptsOnTerminal && TransactionDetail.IsSignatureRequired)
                {
                    if (OnConfirmationRequest(ConfirmationType.SignatureOkay)) TransactionDetail.IsSignatureOk = true;
                    // Reverse the transaction
                    else if (ReverseThisTransaction())
                    {
                        // An approved reversal overwrites the decoded result and message, so the
                        // caller sees a decline. If the reversal fails, the decoded result stays
                        // and only LastError records that a manual reversal is needed.
                        TransactionDetail.TransactionResult = TransactionResult.Declined;
                        TransactionDetail.AuthorisationMessage = "NOT AUTHORISED";
                    }
                    else LastError = new ApplicationException("Signature rejected but reversal failed. Manual Reversal required!");
                }

                // Return the result
                return TransactionDetail.TransactionResult;

            }
            catch (Exception ex)
            {
                // The method falls through to return Error after the finally block has marked the
                // detail complete.
                LastError = ex;
            }
            finally
            {
                TransactionDetail.IsComplete = true;
            }

            // Return error
            return TransactionResult.Error;

        }

        #endregion

        #region Web

        /// <summary>
        /// Sends a DELETE and returns only the status and body. A 200 body is replaced with the
        /// text Success without being read. Because the call blocks on Task.Result, failures arrive
        /// as AggregateException; a cancellation or HttpRequestException inside it is retried when
        /// OnTimeout returns true, and anything else is rethrown.
        /// </summary>
        PaxHttpResponse HttpDeleteSimple(Uri uri, bool authenticated, TimeoutEventSource timeoutEventSource = TimeoutEventSource.None)
        {
            // retry counts failed attempts, and startTime is fixed before the first one, so
            // OnTimeout sees both the attempt number and the total time across retries. For
            // example, a third failure passes retry 3 with the original start time.
            int retry = 0;
            // The per-request cancellation token is created inside the loop, so each retry gets a
            // fresh RequestTimeout rather than sharing the first attempt's.
            var startTime = DateTime.Now;
            while (true)
            {
                try
                {

                    // Log
                    Debug(DebugLogType.Tx, uri.ToString());

                    // Create cancellation for maximum waiting time
                    using var cancellationToken = CreateCancellationToken(TerminalConfiguration.RequestTimeout);

                    // Create request
                    var request = new HttpRequestMessage(HttpMethod.Delete, uri);

                    // Add authorisation
                    if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", TerminalConfiguration.Password);

                    // Get response
                    var response = _httpClient.SendAsync(request, cancellationToken.Token).Result;

                    // Read response
                    string responseBody = response.StatusCode == HttpStatusCode.OK ? "Success" : response.Content.ReadAsStringAsync().Result;
                    // The D format writes the status as its number, followed by its name, such as
                    // 404 NotFound, and then the body.
                    Debug(DebugLogType.Rx, $"{ response.StatusCode:D} {response.StatusCode}: {responseBody}");

                    return new PaxHttpResponse
                    {
                        StatusCode = response.StatusCode,
                        ResponseBody = responseBody
                    };

                }
                catch (AggregateException ex)
                {

                    if (ex.InnerException is TaskCanceledException ||
                        ex.InnerException is HttpRequestException)
                            if (OnTimeout(timeoutEventSource, ++retry, startTime))
                                continue;

                    // Rethrow other errors
                    throw;
                  
                }
            }
        }

        /// <summary>Perform a request to the terminal of the specified type</summary>
        T HttpGet<T>(Uri uri, bool authenticated, TimeoutEventSource timeoutEventSource = TimeoutEventSource.None) where T : PaxHttpResponse, new()
        {
            // Uses the same retry loop as HttpGetSimple, but a 200 reply is deserialised into T
            // and only StatusCode is set afterwards. Any other status returns a new T holding just
            // the status and raw body, so callers must check StatusCode before reading typed
            // fields.
            int retry = 0;
            var startTime = DateTime.Now;
            while (true)
            {
                try
                {

                    // Log 
                    Debug(DebugLogType.Tx, uri.ToString());

                    // Create cancellation for maximum waiting time
                    using var cancellationToken = CreateCancellationToken(TerminalConfiguration.RequestTimeout);

                    // Create request
                    var request = new HttpRequestMessage(HttpMethod.Get, uri);

                    // Add authorisation
                    if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", TerminalConfiguration.Password);

                    // Get response
                    var response = _httpClient.SendAsync(request, cancellationToken.Token).Result;
                    // The body is read as text for the log and the error path, then read again as
                    // bytes when it has to be deserialised.
                    string responseBody = response.Content.ReadAsStringAsync().Result;
                    Debug(DebugLogType.Rx, $"{ response.StatusCode:D} {response.StatusCode}: {responseBody}");

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Convert response content to type
                        T content = FromJson<T>(response.Content.ReadAsByteArrayAsync().Result);
                        content.StatusCode = response.StatusCode;
                        return content;
                    }

                    // Request was successful but response was bad
                    return new T
                    {
                        StatusCode = response.StatusCode,
                        ResponseBody = responseBody
                    };

                }
                catch (AggregateException ex)
                {

                    if (ex.InnerException is TaskCanceledException ||
                        ex.InnerException is HttpRequestException)
                            if (OnTimeout(timeoutEventSource, ++retry, startTime))
                                continue;

                    // Rethrow other errors
                    throw;

                }
            }
        }

        /// <summary>
        /// Used by Login where only the status and message matter; it never deserialises.
        /// </summary>
        PaxHttpResponse HttpGetSimple(Uri uri, bool authenticated, TimeoutEventSource timeoutEventSource = TimeoutEventSource.None)
        {
            int retry = 0;
            var startTime = DateTime.Now;
            while (true)
            {
                try
                {

                    // Log
                    Debug(DebugLogType.Tx, uri.ToString());

                    // Create cancellation for maximum waiting time
                    using var cancellationToken = CreateCancellationToken(TerminalConfiguration.RequestTimeout);

                    // Create request
                    var request = new HttpRequestMessage(HttpMethod.Get, uri);

                    // Add authorisation
                    if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", TerminalConfiguration.Password);

                    // Get response
                    var response = _httpClient.SendAsync(request, cancellationToken.Token).Result;

                    // Read response
                    string responseBody = response.StatusCode == HttpStatusCode.OK ? "Success" : response.Content.ReadAsStringAsync().Result;
                    Debug(DebugLogType.Rx, $"{ response.StatusCode:D} {response.StatusCode}: {responseBody}");

                    return new PaxHttpResponse
                    {
                        StatusCode = response.StatusCode,
                        ResponseBody = responseBody
                    };
                }
                catch (AggregateException ex)
                {

                    if (ex.InnerException is TaskCanceledException ||
                        ex.InnerException is HttpRequestException)
                            if (OnTimeout(timeoutEventSource, ++retry, startTime))
                                continue;

                    // Rethrow other errors
                    throw;

                }
            }
        }

        /// <summary>Perform a request to the terminal of the specified type</summary>
        TOutput HttpPost<TInput, TOutput>(Uri uri, TInput data, bool authenticated, TimeoutEventSource timeoutEventSource) where TInput : class where TOutput : PaxHttpResponse, new()
        {
            // Serialises data with ToJson and sends it as UTF-8 application/json. Both 200 and 201
            // are deserialised into TOutput. Any other status, including 206, yields a TOutput
            // with only the status and body. The request is built inside the loop because a sent
            // HttpRequestMessage cannot be sent again.
            int retry = 0;
            var startTime = DateTime.Now;
            while (true)
            {
                try
                {

                    // Log
                    Debug(DebugLogType.Tx, uri.ToString());

                    // Create cancellation for maximum waiting time
                    using var cancellationToken = CreateCancellationToken(TerminalConfiguration.RequestTimeout);

                    // Create request
                    var request = new HttpRequestMessage(HttpMethod.Post, uri);

                    // Add authorisation
                    if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", TerminalConfiguration.Password);

                    // Add content if required
                    var jsonContent = Encoding.UTF8.GetString(ToJson(data));
                    // The JSON text is logged before sending, so the transaction type and amount
                    // appear in the transmit log.
                    Debug(DebugLogType.Tx, jsonContent);
                    request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                    // Get response
                    var response = _httpClient.SendAsync(request, cancellationToken.Token).Result;
                    string responseBody = response.Content.ReadAsStringAsync().Result;
                    Debug(DebugLogType.Rx, $"{ response.StatusCode:D} {response.StatusCode}: {responseBody}");

                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                    {
                        // Convert response content to type
                        TOutput content = FromJson<TOutput>(response.Content.ReadAsByteArrayAsync().Result);
                        content.StatusCode = response.StatusCode;
                        return content;
                    }

                    // Request was successful but response was bad
                    return new TOutput
                    {
                        StatusCode = response.StatusCode,
                        ResponseBody = responseBody
                    };
                }
                catch (AggregateException ex)
                {

                    if (ex.InnerException is TaskCanceledException ||
                        ex.InnerException is HttpRequestException)
                            if (OnTimeout(timeoutEventSource, ++retry, startTime))
                                continue;

                    // Rethrow other errors
                    throw;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>Ensure connected and logged in</summary>
        void CheckConnected()
        {
            // IsConnected comes from Connect and IsLoggedIn from Login. A terminal that is
            // connected but never logged in is refused with Not Logged In.
            if (!IsConnected) throw new ApplicationException("Not Connected");
            if (!IsLoggedIn) throw new ApplicationException("Not Logged In");
        }

        /// <summary>
        /// Copies the final transaction reply onto TransactionDetail and TerminalVersion. Nullable
        /// numbers and flags fall back to 0 or false, and strings are copied as given, including
        /// null.
        /// </summary>
        void DecodeTransactionResponse(TransactionResponse response)
        {

            // Map to local properties
            TerminalVersion = response.SoftwareVersion;
            TransactionDetail.TransactionResult = GetTransactionResult(response);
            TransactionDetail.MerchantId = response.MerchantId;
            TransactionDetail.TerminalId = response.TerminalId;
            // Takes AmountTrans when present, else AmountGratuity, else 0. For example, a reply
            // with a null AmountTrans and an AmountGratuity of 250 records 250.
            TransactionDetail.Amount = response.AmountTrans ?? response.AmountGratuity ?? 0;
            TransactionDetail.CashbackAmount = response.AmountCashback ?? 0;
            // When the code does not parse, CurrencyCode keeps its earlier value instead of being
            // cleared; on success the currency's Num3 value is stored.
            if (Iso4217Currency.TryParse(response.TransCurrencyCode, out Iso4217Currency currency)) TransactionDetail.CurrencyCode = currency.Num3;
            TransactionDetail.ReceiptNumber = response.ReceiptNumber ?? 0;
            TransactionDetail.AuthorisationCode = response.AuthorisationCode;
            // ErrorText becomes the authorisation message for every result, approvals included.
            TransactionDetail.AuthorisationMessage = response.ErrorText;
            TransactionDetail.IsPinOk = response.CvmPinVerified ?? false;
            TransactionDetail.IsSignatureRequired = response.CvmSigRequired ?? false;
            // Both mappings below read fields of the same reply: CardType drives the entry method
            // and CardScheme drives the card type.
            TransactionDetail.CardInputMethod = GetCardInputMethod(response);
            TransactionDetail.CardNumber = response.CardPan;
            TransactionDetail.CardType = GetCardType(response);
            TransactionDetail.CardDescription = response.CardScheme;
            TransactionDetail.ExpiryDate = response.CardExpiryDate;
            TransactionDetail.StartDate = response.CardStartDate;
            TransactionDetail.ApplicationId = response.EmvAid;
            TransactionDetail.ApplicationCryptogram = response.EmvCryptogram;
            // The value -01 is stored as null, meaning no sequence number; any other value, null
            // included, is copied unchanged.
            TransactionDetail.PanSequenceNumber = response.CardPanSequenceNumber == "-01" ? null : response.CardPanSequenceNumber;

        }

        /// <summary>
        /// Repeats a GET for the given uti until the terminal answers 200, sleeping PollFrequency
        /// between polls. Any other status below 400 means the transaction is still running, and
        /// 400 or above throws with the body. New display entries become status updates along the
        /// way. If IsCancelled turns true first, a reply marked cancelled and not approved is
        /// returned.
        /// </summary>
        TransactionResponse PollTransactionStatus(Guid uuid, TimeoutEventSource timeoutEventSource)
        {

            int retry = 0;
            var startTime = DateTime.Now;
            // Index of the next DisplayData entry to report. It persists across polls so no entry
            // is raised twice. For example, a first reply with 3 entries raises indices 0 to 2 and
            // leaves 3; a later reply with 5 entries raises only 3 and 4.
            int eventTrack = 0;
            // Holds the last logged body. A body is logged only when it differs from the previous
            // one, so identical in-progress replies do not repeat in the log.
            string debugTrack = string.Empty;

            // Build the uri
            Uri uri = Net.AddQuery(Net.AddQuery(new Uri($"{ ApiUrl }/POSitiveWebLink/1.1.0/rest/transaction"),
                QueryTid, TerminalConfiguration.Username), QueryUti, uuid.ToString("D").ToUpper());
            // The uti is sent in the hyphenated 36-character form, upper case.
            Debug(DebugLogType.Tx, uri.ToString());

            while (!IsCancelled)
            {
                try
                {

                    // Lock for long enough to ensure not mid-way through cancellation request
                    while (_isCancelPending) Thread.Sleep(100);

                    // Create request
                    var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    // This loop builds its own request and always adds the bearer token; it does
                    // not go through the shared helpers, and keeps its own retry handling below.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", TerminalConfiguration.Password);

                    // Get response
                    using var cancellationToken = CreateCancellationToken(TerminalConfiguration.RequestTimeout);
                    var response = _httpClient.SendAsync(request, cancellationToken.Token).Result;
                    string responseBody = response.Content.ReadAsStringAsync().Result;
                    if (responseBody != debugTrack)
                    {
                        debugTrack = responseBody;
                        Debug(DebugLogType.Rx, responseBody);
                    }

                    // Check response status
                    if (response.StatusCode >= HttpStatusCode.BadRequest) throw new ApplicationException(responseBody);

                    // Read transaction response
                    var txResponse = FromJson<TransactionResponse>(response.Content.ReadAsByteArrayAsync().Result);

                    // Track events for this transaction
                    for (; eventTrack < txResponse.DisplayData.Count; eventTrack++)
                    {
                        var displayData = txResponse.DisplayData[eventTrack];
                        // A null Value is passed as 0, which GetStatusType maps to DisplayOnly.
                        OnStatusUpdate(GetStatusType(displayData.Value ?? 0), displayData.Description);
                    }

                    // End polling if response was ok (200) - the transaction is complete
                    if (response.StatusCode == HttpStatusCode.OK) return txResponse;

                }
                catch (AggregateException ex)
                {

                    // A retried failure skips the PollFrequency sleep: continue returns straight
                    // to the loop condition, where IsCancelled is checked again.
                    if (ex.InnerException is TaskCanceledException ||
                        ex.InnerException is HttpRequestException)
                            if (OnTimeout(timeoutEventSource, ++retry, startTime))
                                continue;

                    // Rethrow other errors
                    throw;

                }

                // Cannot bombard the device
                Thread.Sleep(TerminalConfiguration.PollFrequency);
            }

            // Reached only when IsCancelled ends the loop. Callers read TransCancelled and
            // TransApproved from this object instead of a terminal reply.
            return new TransactionResponse
            {
                TransApproved = false,
                TransCancelled = true
            };
        }

        /// <summary>
        /// Posts a REVERSAL naming the current transaction's uti and amount, records the new
        /// transaction id, then polls it like any other transaction. Returns true only when the
        /// terminal approves. A cancelled poll returns false without setting LastError, while
        /// exceptions return false with LastError set.
        /// </summary>
        bool ReverseThisTransaction()
        {

            try
            {

                // Must be pre-authenticated to carry out a transaction
                CheckConnected();

                // Inform
                OnStatusUpdate(TransactionStatus.Reversing, "Signature rejected, reversing transaction");

                // Build the uri
                Uri uri = Net.AddQuery(Net.AddQuery(new Uri($"{ ApiUrl }/POSitiveWebLink/1.1.0/rest/transaction"),
                    QueryTid, TerminalConfiguration.Username), QueryDisablePrinting, !TerminalConfiguration.PrintReceiptsOnTerminal);
                Debug(DebugLogType.Tx, uri.ToString());

                // Guid.ToString("D") gives lower case here, whereas polling sends the same form in
                // upper case.
                var request = new TransactionRequest
                {
                    TransType = "REVERSAL",
                    AmountTrans = TransactionDetail.Amount,
                    Uti = TransactionDetail.TransactionUuid.ToString("D")
                };

                // Make the request to start a transaction
                var response = HttpPost<TransactionRequest, TransactionResponse>(uri, request, true, TimeoutEventSource.Transaction);

                // Act on initial response
                if (response.StatusCode == HttpStatusCode.PartialContent) throw new ApplicationException("Unable to process reversal. Transaction in progress.");
                if (response.StatusCode != HttpStatusCode.Created) throw new ApplicationException($"Unable to initiate reversal. { response.ResponseBody }");

                // Store reference
                var uuid = Guid.Parse(response.Uti);
                // Recorded before polling, so the reversal id stays in the list even if the poll
                // then throws or is cancelled.
                TransactionDetail.FollowOnTransactionUuids.Add(uuid);

                // Poll for result
                var result = PollTransactionStatus(uuid, TimeoutEventSource.Transaction);

                // Return result
                return result.TransApproved ?? false;

            }
            catch (Exception ex)
            {
                LastError = ex;
                return false;
            }

        }

        /// <summary>
        /// Returns null for null or empty input instead of throwing. Any deserialisation failure is
        /// wrapped in an ApplicationException with the original as its inner exception.
        /// </summary>
        T FromJson<T>(byte[] data) where T : class
        {
            try
            {

                // Check for null data
                if (data == null || data.Length == 0) return null;

                // Deserialise
                using (var stream = new MemoryStream(data))
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);

            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error deserialising {nameof(T)}", ex);
            }
        }

        /// <summary>
        /// Unlike FromJson, a serialisation failure is not thrown. It is stored in LastError and
        /// null is returned, as for null input.
        /// </summary>
        byte[] ToJson<T>(T data) where T : class
        {
            try
            {

                // Check not null
                if (data == null) return null;

                // Serialise
                using (var stream = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(T)).WriteObject(stream, data);
                    return stream.ToArray();
                }

            }
            catch (Exception ex)
            {
                LastError = new ApplicationException($"Error serialising {nameof(T)}", ex);
                return null;
            }
        }

        bool ServicePointManager_ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Debug(DebugLogType.Mi, $"ServicePointManager validating server certificate: {certificate?.Subject}");
            if (sender is HttpWebRequest request && request.RequestUri.Host == TerminalConfiguration.Hostname)
                // Pax certificate subject always starts with CN=EFT Solutions
                return certificate?.Subject?.Contains("CN=EFT Solutions") == true;
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        #endregion

        #region Mappings

        /// <summary>Parse the method of entry</summary>
        static CardInputMethod GetCardInputMethod(TransactionResponse response)
        {
            // Compares the lowercased CardType text. Two spellings both map to Contactless, and
            // null or unlisted text gives Unknown.
            switch (response.CardType?.ToLowerInvariant())
            {
                case "msr": return CardInputMethod.Swiped;
                case "emv": return CardInputMethod.Chip;
                case "contactless":
                case "ctls": return CardInputMethod.Contactless;
                case "manual": return CardInputMethod.Keyed;
                default: return CardInputMethod.Unknown;
            }
        }

        /// <summary>Parse the card type</summary>
        static CardType GetCardType(TransactionResponse response)
        {
            // Scheme names are compared lowercased and must match in full. For example, "VISA
            // Debit" maps to VisaDebit, but "Visa Debit Card" gives Unknown.
            switch (response.CardScheme?.ToLowerInvariant())
            {
                case "visa": return CardType.Visa;
                case "visa debit": return CardType.VisaDebit;
                case "visa electron": return CardType.Electron;
                case "mastercard": return CardType.Mastercard;
                case "mastercard debit": return CardType.MastercardDebit;
                case "maestro": return CardType.Maestro;
                case "amex": return CardType.AmericanExpress;
                case "diners": return CardType.Diners;
                case "discover": return CardType.Discover;
                default: return CardType.Unknown;
            }
        }

        /// <summary>
        /// Groups the numeric display codes in each reply's DisplayData into the status types
        /// raised to the caller. Unlisted codes, negatives included, fall to DisplayOnly, as does
        /// 0, which is passed when an entry has no value.
        /// </summary>
        static TransactionStatus GetStatusType(int status)
        {
            switch (status)
            {
                case 0:
                case 1:
                case 2:
                case 4:
                case 7:
                case 9:
                case 11:
                case 13:
                case 16:
                case 17:
                case 18:
                case 19:
                case 20:
                case 22:
                case 25:
                case 26:
                case 27:
                case 28:
                case 29:
                case 30:
                case 33:
                case 36:
                case 37:
                case 38:
                case 42:
                case 43:
                case 44:
                case 59:
                case 60:
                case 61:
                    return TransactionStatus.DisplayOnly;

                case 3:
                case 5:
                case 6:
                case 8:
                    return TransactionStatus.CardAccepted;

                case 10:
                    return TransactionStatus.Referred;

                case 12:
                case 50:
                case 51:
                case 52:
                    return TransactionStatus.InsertCard;

                case 14:
                case 15:
                case 34:
                    return TransactionStatus.AwaitingPinInput;

                case 21:
                    return TransactionStatus.Cancelling;

                case 23:
                case 24:
                case 39:
                case 40:
                case 41:
                case 62:
                case 63:
                case 64:
                case 65:
                case 66:
                    return TransactionStatus.Diagnostic;

                case 31:
                case 32:
                    return TransactionStatus.PinFailed;

                case 35:
                    return TransactionStatus.AwaitingSignature;

                case 45:
                case 53:
                case 54:
                case 55:
                case 56:
                case 57:
                case 58:
                    return TransactionStatus.CardRejected;

                case 46:
                case 47:
                case 48:
                case 49:
                    return TransactionStatus.SwipeCard;

                default: return TransactionStatus.DisplayOnly;
            }
        }

        /// <summary>
        /// Approval is checked first, so a reply with both flags true is Authorised. A reply with
        /// neither flag true, including both null, is Declined.
        /// </summary>
        static TransactionResult GetTransactionResult(TransactionResponse response)
        {
            if (response.TransApproved == true) return TransactionResult.Authorised;
            if (response.TransCancelled == true) return TransactionResult.Void;
            return TransactionResult.Declined;
        }

        #endregion

        #region Constructor


        /// <summary>Configure the terminal type setup such as connection type, hostname and port</summary>
        public PaxWebLink()
        {

            // Set terminal capabilities
            TerminalCapabilities = new TerminalCapabilities(this)
            {
                ConnectionType = ConnectionType.AdHoc,
                RequiresPairing = true
            };

            // Set terminal configuration
            TerminalConfiguration = new TerminalConfiguration(this)
            {
                Port = AutoDetectPort,
                PrintReceiptsOnTerminal = false,
                LoginTimeout = 10_000,
                RequestTimeout = 10_000,
                SharedLoginTimeout = 30_000,
                TransactionTimeout = 10 * 60_000,
            };

            // Configure cert handler
            var httpClientHandler = new HttpClientHandler();
            // The callback is attached to the handler that _httpClient wraps, so it runs for every
            // HTTPS request this class sends. The client-wide Timeout set below from
            // TransactionTimeout, 10 * 60_000 = 600,000 ms or ten minutes, is an outer limit; each
            // request also carries its own RequestTimeout token of 10,000 ms.
            httpClientHandler.ServerCertificateCustomValidationCallback += (HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
            {
                Debug(DebugLogType.Mi, $"HttpClientHandler validating server certificate: {cert?.Subject}");
                if (sender.RequestUri.Host == TerminalConfiguration.Hostname)
                    // Pax certificate subject always starts with CN=EFT Solutions
                    return cert?.Subject?.Contains("CN=EFT Solutions") == true;
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };

            // Configure client
            _httpClient = new HttpClient(httpClientHandler)
            {
                Timeout = TimeSpan.FromMilliseconds(TerminalConfiguration.TransactionTimeout)
            };

        }

        #endregion

        #region IDisposable

        public override void Dispose()
        {
            // The client was given the handler without disposeHandler set to false, so disposing
            // it also disposes the handler built in the constructor.
            _httpClient.Dispose();
        }
        #endregion

    }
}
