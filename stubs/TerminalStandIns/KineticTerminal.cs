// Stand-in for a Kinetic Smart terminal's REST API (HTTPS with Basic auth, default port 44443) and
// its UDP announcements, answering only what KineticSmart calls. Its certificate names a host under
// devices.kineticsmart.com first, then localhost, and is trusted through the current user's Root store
// while the stand-in runs. A completed transaction's detail ends with the card verification value.
// The outcome comes from the amount in pence: ..05 declined, ..09 approved with a follow-up
// transaction, ..06 approved with a final reply whose content type names the windows-1252 character
// set, otherwise approved.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TerminalStandIns
{
    public class KineticTerminal : IDisposable
    {
        public const int DefaultPort = 44443;
        public const int DiscoveryPort = 33310;
        private const string MerchantId = "000000004400987";
        private const string TerminalId = "22180077";
        private static readonly string[] Stages = { "EMV: Prompt card insert", "EMV: Card read OK", "EMV: Authorizing, please wait" };

        private readonly InformationHost _informationHost;
        private readonly X509Certificate2 _certificate;
        private readonly WebApplication _app;
        private readonly Timer _announcer;
        private readonly UdpClient _udpClient = new UdpClient();
        private readonly Dictionary<Guid, KineticTransaction> _transactions = new Dictionary<Guid, KineticTransaction>();
        private KineticTransaction _current;
        private int _messageNumber;

        public string Username { get; }
        public string Password { get; }
        public string SerialNumber { get; } = "KS20417733";
        public string Name { get; } = "Kinetic Smart Till 1";
        public int Port => HttpsStandIn.PortOf(_app);

        public KineticTerminal(InformationHost informationHost, int port = DefaultPort, string username = "till", string password = "K1netic-pass")
        {
            _informationHost = informationHost;
            Username = username;
            Password = password;
            _certificate = HttpsStandIn.Certificate("CN=" + SerialNumber, SerialNumber.ToLowerInvariant() + ".devices.kineticsmart.com", "localhost");
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(X509CertificateLoader.LoadCertificate(_certificate.RawData));
            }
            _app = HttpsStandIn.Start(port, _certificate, app =>
            {
                app.MapGet("/api/v1/ping.json", () => Reply(new Dictionary<string, object> { ["ping"] = true }));
                app.MapGet("/api/v1/info.json", Info);
                app.MapPost("/api/v1/settings.json", (HttpContext context) => Authorised(context, UpdateSettings));
                app.MapGet("/api/v1/settings.json", (HttpContext context) => Authorised(context, Settings));
                app.MapPost("/api/v1/sale.json", (HttpContext context) => Authorised(context, c => Start(c, "sale")));
                app.MapPost("/api/v1/refund.json", (HttpContext context) => Authorised(context, c => Start(c, "refund")));
                app.MapGet("/api/v1/transaction.json", (HttpContext context) => Authorised(context, Poll));
                app.MapPost("/api/v1/cancel.json", (HttpContext context) => Authorised(context, Cancel));
                app.MapPost("/api/v1/close.json", (HttpContext context) => Authorised(context, Close));
            });
            _announcer = new Timer(Announce, null, 0, 1000);
        }

        private void Announce(object state)
        {
            var announcement = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["name"] = Name, ["id"] = SerialNumber, ["address"] = $"https://localhost:{Port}",
                ["battery"] = new Dictionary<string, object> { ["percentage"] = 87, ["charging"] = false }
            });
            _udpClient.Send(announcement, announcement.Length, "127.0.0.1", DiscoveryPort);
        }

        private static IResult Reply(Dictionary<string, object> body, int statusCode = 200)
        {
            return Results.Json(body, HttpsStandIn.Json, statusCode: statusCode);
        }

        private IResult Info()
        {
            lock (_transactions)
            {
                return Reply(new Dictionary<string, object>
                {
                    ["busy"] = _current != null && _current.Detail == null, ["printer"] = true,
                    ["version"] = "3.2.1", ["serial"] = SerialNumber, ["device"] = Name
                });
            }
        }

        private IResult Authorised(HttpContext context, Func<HttpContext, IResult> handler)
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Username + ":" + Password));
            if (context.Request.Headers.Authorization != expected)
            {
                return Reply(new Dictionary<string, object> { ["error"] = "Invalid username or password" }, 401);
            }
            lock (_transactions)
            {
                return handler(context);
            }
        }

        private static JsonElement Body(HttpContext context)
        {
            return JsonDocument.Parse(new System.IO.StreamReader(context.Request.Body).ReadToEndAsync().Result).RootElement;
        }

        private IResult UpdateSettings(HttpContext context)
        {
            var updated = new Dictionary<string, object>();
            foreach (var setting in Body(context).EnumerateObject())
            {
                updated[setting.Name + ".updated"] = true;
            }
            return Reply(updated);
        }

        private IResult Settings(HttpContext context)
        {
            return Reply(new Dictionary<string, object>
            {
                ["device.name"] = Name, ["merchant.currency_code"] = "826",
                ["merchant.merchantid"] = MerchantId, ["merchant.terminalid"] = TerminalId
            });
        }

        private IResult Start(HttpContext context, string type)
        {
            if (_current != null && _current.Detail == null)
            {
                return Reply(new Dictionary<string, object> { ["success"] = false, ["status"] = "Busy", ["description"] = "Transaction in progress" });
            }
            var transaction = Begin(Guid.NewGuid(), type, Body(context).GetProperty("amount").GetInt32(), Stages);
            return Reply(new Dictionary<string, object>
            {
                ["success"] = true, ["uuid"] = transaction.Uuid, ["status"] = "Started", ["description"] = "Transaction started"
            });
        }

        private KineticTransaction Begin(Guid uuid, string type, int amount, string[] stages)
        {
            var transaction = new KineticTransaction { Uuid = uuid, Type = type, Amount = amount, Stages = stages };
            _transactions[transaction.Uuid] = transaction;
            _current = transaction;
            return transaction;
        }

        private IResult Poll(HttpContext context)
        {
            if (!Guid.TryParse(context.Request.Query["uuid"], out var uuid) || !_transactions.TryGetValue(uuid, out var transaction))
            {
                return Reply(new Dictionary<string, object> { ["success"] = false, ["status"] = "Unknown transaction" }, 404);
            }
            if (transaction.Detail == null && transaction.Shown < transaction.Stages.Length)
            {
                return Reply(new Dictionary<string, object>
                {
                    ["success"] = false, ["status"] = transaction.Stages[transaction.Shown++], ["description"] = "Transaction in progress"
                });
            }
            transaction.Detail ??= Complete(transaction);
            var complete = new Dictionary<string, object>
            {
                ["success"] = true, ["status"] = "Complete", ["description"] = "Transaction " + transaction.Detail["result"],
                [transaction.Uuid.ToString("D")] = transaction.Detail
            };
            return transaction.Amount % 100 == 6 ? HttpsStandIn.Windows1252(complete) : Reply(complete);
        }

        private IResult Cancel(HttpContext context)
        {
            if (_current != null && _current.Detail == null)
            {
                _current.Detail = new Dictionary<string, object> { ["result"] = "cancelled", ["response_text"] = "CANCELLED" };
            }
            return Reply(new Dictionary<string, object> { ["success"] = true });
        }

        private IResult Close(HttpContext context)
        {
            var transaction = Begin(Body(context).GetProperty("uuid").GetGuid(), "close", 0, Array.Empty<string>());
            return Reply(new Dictionary<string, object> { ["success"] = true, ["uuid"] = transaction.Uuid });
        }

        private Dictionary<string, object> Complete(KineticTransaction transaction)
        {
            if (transaction.Type == "close")
            {
                var total = 0;
                foreach (var completed in _transactions.Values)
                {
                    if (completed.Detail != null && (string)completed.Detail["result"] == "approved")
                    {
                        total += completed.Type == "refund" ? -completed.Amount : completed.Amount;
                    }
                }
                return new Dictionary<string, object> { ["result"] = "approved", ["transaction_type"] = "close", ["batch_total"] = total.ToString() };
            }

            var approved = transaction.Amount % 100 != 5;
            var messageNumber = ++_messageNumber;
            var authorisationCode = RandomNumberGenerator.GetInt32(1000000).ToString("000000");
            var detail = new Dictionary<string, object>
            {
                ["result"] = approved ? "approved" : "declined", ["response_code"] = approved ? "00" : "05",
                ["response_text"] = approved ? "AUTH CODE:" + authorisationCode : "DECLINED",
                ["message_number"] = messageNumber.ToString("0000"), ["emv_authorized_amount"] = transaction.Amount.ToString(),
                ["account_number"] = "541333******4111", ["card_network"] = "mastercard", ["network_type"] = "debit",
                ["card_expiry"] = "1228", ["data_source"] = "insert", ["verified_by_pin"] = true,
                ["emv_icc_appid"] = "A0000000041010", ["emv_app_cryptogram"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
                ["emv_pan_seq_num"] = "01", ["online_attempted"] = true, ["transaction_type"] = transaction.Type,
                ["card_verification_value"] = "737"
            };
            if (approved)
            {
                _informationHost.Add(MerchantId.Substring(MerchantId.Length - 7), TerminalId, messageNumber, transaction.Amount, "MD", authorisationCode, "2812", "2201");
                if (transaction.Amount % 100 == 9 && !transaction.IsFollowUp)
                {
                    var followUp = Begin(Guid.NewGuid(), transaction.Type, transaction.Amount, new[] { "EMV: Sending transaction..." });
                    followUp.IsFollowUp = true;
                    detail["followup_txn_uuid"] = followUp.Uuid;
                }
            }
            return detail;
        }

        public void Dispose()
        {
            _announcer.Dispose();
            _udpClient.Dispose();
            _app.StopAsync().Wait();
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(X509CertificateLoader.LoadCertificate(_certificate.RawData));
            }
        }

        private class KineticTransaction
        {
            public Guid Uuid;
            public string Type;
            public int Amount;
            public string[] Stages;
            public int Shown;
            public bool IsFollowUp;
            public Dictionary<string, object> Detail;
        }
    }
}
