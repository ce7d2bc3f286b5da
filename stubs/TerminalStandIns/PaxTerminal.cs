// Stand-in for a PAX terminal's POSitive WebLink REST API (HTTPS, default port 8080), answering only
// what PaxWebLink calls: pair, status, transaction start, poll and cancel. The outcome comes from the
// amount in pence: ..05 declined, ..03 approved with a signature, ..06 approved with a final reply
// whose content type names the windows-1252 character set, otherwise approved with PIN.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TerminalStandIns
{
    public class PaxTerminal : IDisposable
    {
        public const int DefaultPort = 8080;
        private const string Rest = "/POSitiveWebLink/{0}/rest/";
        private const string MerchantId = "4400123";
        private const string TerminalId = "22160045";

        private readonly InformationHost _informationHost;
        private readonly WebApplication _app;
        private readonly Dictionary<string, PaxTransaction> _transactions = new Dictionary<string, PaxTransaction>(StringComparer.OrdinalIgnoreCase);
        private PaxTransaction _current;
        private string _authToken;
        private int _receiptNumber;

        public string PairingDeviceId { get; }
        public string PairingCode { get; }
        public string SerialNumber { get; } = "1850712345";
        public int Port => HttpsStandIn.PortOf(_app);

        public PaxTerminal(InformationHost informationHost, int port = DefaultPort, string pairingDeviceId = "TILL-01", string pairingCode = "246810")
        {
            _informationHost = informationHost;
            PairingDeviceId = pairingDeviceId;
            PairingCode = pairingCode;
            _app = HttpsStandIn.Start(port, HttpsStandIn.Certificate("CN=EFT Solutions"), app =>
            {
                app.MapGet(string.Format(Rest, "1.0.0") + "pair", Pair);
                app.MapGet(string.Format(Rest, "1.0.0") + "status", (HttpContext context) => Authorised(context, Status));
                app.MapPost(string.Format(Rest, "1.1.0") + "transaction", (HttpContext context) => Authorised(context, Start));
                app.MapGet(string.Format(Rest, "1.1.0") + "transaction", (HttpContext context) => Authorised(context, Poll));
                app.MapDelete(string.Format(Rest, "1.0.0") + "transaction", (HttpContext context) => Authorised(context, Cancel));
            });
        }

        private IResult Pair(HttpContext context)
        {
            if (context.Request.Query["tid"] != PairingDeviceId || context.Request.Query["pairingCode"] != PairingCode)
            {
                return Results.Text("Invalid pairing device id or code", statusCode: 400);
            }
            lock (_transactions)
            {
                _authToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                return Results.Json(new { serialNumber = SerialNumber, authToken = _authToken }, HttpsStandIn.Json);
            }
        }

        private IResult Authorised(HttpContext context, Func<HttpContext, IResult> handler)
        {
            lock (_transactions)
            {
                if (_authToken == null || context.Request.Headers.Authorization != "Bearer " + _authToken || context.Request.Query["tid"] != SerialNumber)
                {
                    return Results.Text("Unauthorised", statusCode: 401);
                }
                return handler(context);
            }
        }

        private IResult Status(HttpContext context)
        {
            return _current == null
                ? Results.Text("Status not available", statusCode: 404)
                : Results.Json(new { uti = _current.Uti, transType = _current.TransType, transComplete = _current.Result != null }, HttpsStandIn.Json);
        }

        private IResult Start(HttpContext context)
        {
            if (_current != null && _current.Result == null)
            {
                return Results.Text("Transaction in progress", statusCode: 206);
            }
            var request = JsonDocument.Parse(new System.IO.StreamReader(context.Request.Body).ReadToEndAsync().Result).RootElement;
            var transaction = new PaxTransaction
            {
                Uti = Guid.NewGuid().ToString("D"),
                TransType = request.GetProperty("transType").GetString(),
                Amount = request.TryGetProperty("amountTrans", out var amount) ? amount.GetInt32() : 0,
                Reverses = request.TryGetProperty("uti", out var uti) ? uti.GetString() : null
            };
            transaction.Stages = transaction.TransType == "REVERSAL"
                ? new[] { Stage(21, "REVERSING") }
                : transaction.Amount % 100 == 3
                    ? new[] { Stage(12, "INSERT CARD"), Stage(3, "CARD READ"), Stage(35, "SIGNATURE REQUIRED") }
                    : new[] { Stage(12, "INSERT CARD"), Stage(3, "CARD READ"), Stage(14, "ENTER PIN") };
            _transactions[transaction.Uti] = transaction;
            _current = transaction;
            return Results.Json(new { uti = transaction.Uti }, HttpsStandIn.Json, statusCode: 201);
        }

        private IResult Poll(HttpContext context)
        {
            if (!_transactions.TryGetValue(context.Request.Query["uti"].ToString(), out var transaction))
            {
                return Results.Text("Transaction not found", statusCode: 404);
            }
            if (transaction.Result == null && transaction.Shown < transaction.Stages.Length)
            {
                transaction.Shown++;
                return Results.Json(new Dictionary<string, object> { ["DisplayData"] = transaction.Stages.Take(transaction.Shown) }, HttpsStandIn.Json, statusCode: 202);
            }
            transaction.Result ??= Complete(transaction);
            return transaction.Amount % 100 == 6 ? HttpsStandIn.Windows1252(transaction.Result) : Results.Json(transaction.Result, HttpsStandIn.Json);
        }

        private IResult Cancel(HttpContext context)
        {
            if (_current != null && _current.Result == null)
            {
                _current.Result = new Dictionary<string, object>
                {
                    ["transApproved"] = false, ["transCancelled"] = true, ["transType"] = _current.TransType,
                    ["errorText"] = "CANCELLED", ["DisplayData"] = _current.Stages.Take(_current.Shown)
                };
            }
            return Results.Ok();
        }

        private Dictionary<string, object> Complete(PaxTransaction transaction)
        {
            var approved = transaction.TransType == "REVERSAL"
                ? transaction.Reverses != null && _transactions.ContainsKey(transaction.Reverses)
                : transaction.Amount % 100 != 5;
            var signature = transaction.Amount % 100 == 3;
            var receiptNumber = ++_receiptNumber;
            var authorisationCode = approved ? RandomNumberGenerator.GetInt32(1000000).ToString("000000") : null;
            if (approved && transaction.TransType != "REVERSAL")
            {
                _informationHost.Add(MerchantId, TerminalId, receiptNumber, transaction.Amount, "VD", authorisationCode, "2812", "2201");
            }
            return new Dictionary<string, object>
            {
                ["transApproved"] = approved, ["transCancelled"] = false, ["transType"] = transaction.TransType,
                ["amountTrans"] = transaction.Amount, ["transCurrencyCode"] = "GBP", ["merchantId"] = MerchantId,
                ["terminalId"] = TerminalId, ["receiptNumber"] = receiptNumber, ["authorisationCode"] = authorisationCode,
                ["errorText"] = approved ? "AUTH CODE:" + authorisationCode : "DECLINED", ["cardPan"] = "476173******0119",
                ["cardScheme"] = "Visa Debit", ["cardType"] = "emv", ["cvmPinVerified"] = approved && !signature,
                ["cvmSigRequired"] = approved && signature, ["cardExpiryDate"] = "2812", ["emvAid"] = "A0000000031010",
                ["emvCryptogram"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)), ["softwareVersion"] = "WL-2.4.1",
                ["DisplayData"] = transaction.Stages
            };
        }

        private static Dictionary<string, object> Stage(int value, string description)
        {
            return new Dictionary<string, object> { ["value"] = value, ["description"] = description };
        }

        public void Dispose()
        {
            _app.StopAsync().Wait();
        }

        private class PaxTransaction
        {
            public string Uti;
            public string TransType;
            public int Amount;
            public string Reverses;
            public Dictionary<string, object>[] Stages;
            public int Shown;
            public Dictionary<string, object> Result;
        }
    }
}
