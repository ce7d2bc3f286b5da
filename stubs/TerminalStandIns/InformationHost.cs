// Stand-in for the Callevan information host, the server that TerminalBase.GetTransactionDetail and
// GetPostTransactionDetail ask over raw TCP. It holds the transactions that the terminal stand-ins
// complete and answers one lookup a connection: STX MerchantId FS ApiKey FS TerminalId FS ReceiptNumber
// FS Amount ETX, answered with the transaction's ten fields, or with nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TerminalStandIns
{
    public class HeldTransaction
    {
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
        public int ReceiptNumber { get; set; }
        public int Amount { get; set; }
        public string CardScheme { get; set; }
        public string AuthorisationCode { get; set; }
        public string ExpiryDate { get; set; }
        public string StartDate { get; set; }
        public string CrossReference { get; set; }
        public Guid CardTrackingToken { get; set; }
    }

    public class InformationHost : IDisposable
    {
        public const int DefaultPort = 8932;
        private const char Fs = '\x1c';
        private readonly TcpListener _listener;
        private readonly List<HeldTransaction> _transactions = new List<HeldTransaction>();
        private int _crossReferences;

        public string ApiKey { get; }
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public InformationHost(int port = DefaultPort, string apiKey = "CALLEVAN-API-KEY")
        {
            ApiKey = apiKey;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>Holds a completed transaction, with a new cross reference and card tracking token.</summary>
        public HeldTransaction Add(string merchantId, string terminalId, int receiptNumber, int amount,
            string cardScheme, string authorisationCode, string expiryDate, string startDate)
        {
            var transaction = new HeldTransaction
            {
                MerchantId = merchantId,
                TerminalId = terminalId,
                ReceiptNumber = receiptNumber,
                Amount = amount,
                CardScheme = cardScheme,
                AuthorisationCode = authorisationCode,
                ExpiryDate = expiryDate,
                StartDate = startDate,
                CardTrackingToken = Guid.NewGuid()
            };
            lock (_transactions)
            {
                transaction.CrossReference = $"{DateTime.Now:yyMMddHHmmss}{++_crossReferences:000000}";
                _transactions.Add(transaction);
            }
            return transaction;
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Answer(client)) { IsBackground = true }.Start();
            }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                stream.ReadTimeout = 5000;
                var request = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) >= 0 && b != 0x03)
                {
                    request.Append((char)b);
                }
                var transaction = Find(request.ToString().TrimStart('\x02').Split(Fs));
                if (transaction != null)
                {
                    var fields = new[]
                    {
                        transaction.CrossReference, transaction.AuthorisationCode, "AUTH CODE:" + transaction.AuthorisationCode,
                        transaction.CardScheme, "", transaction.ExpiryDate, transaction.StartDate, "", "",
                        transaction.CardTrackingToken.ToString("D")
                    };
                    var response = Encoding.ASCII.GetBytes("\x02" + string.Join(Fs, fields) + "\x03");
                    stream.Write(response, 0, response.Length);
                }
            }
        }

        private HeldTransaction Find(string[] fields)
        {
            if (fields.Length != 5 || fields[1] != ApiKey ||
                !int.TryParse(fields[3], out var receiptNumber) || !int.TryParse(fields[4], out var amount))
            {
                return null;
            }
            lock (_transactions)
            {
                return _transactions.LastOrDefault(t => t.MerchantId == fields[0] && t.TerminalId == fields[2] &&
                                                        t.ReceiptNumber == receiptNumber && t.Amount == amount);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
