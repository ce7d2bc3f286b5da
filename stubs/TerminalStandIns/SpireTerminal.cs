// Stand-in for a Spire SPx terminal's ECR interface: framed binary messages over TCP (default port
// 22000), speaking only what SpireSPx sends and reads: logon, logoff, sale, refund, end of day and
// software update, with status messages, confirmation requests, receipt text (when the till prints)
// and the final response. The outcome comes from the amount in pence: ..05 declined, ..03 signature,
// ..02 referral, ..07 cashback, ..08 contactless held offline until the next end of day, otherwise
// approved chip and PIN.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TerminalStandIns
{
    public class SpireTerminal : IDisposable
    {
        public const int DefaultPort = 22000;
        private const string MerchantId = "4400555";
        private const int TerminalId = 22190011;
        private const string SoftwareVersion = "SPX-1.9.4";
        private static readonly byte[] Ack = { 0x80, 0x00 };

        private readonly InformationHost _informationHost;
        private readonly TcpListener _listener;
        private readonly List<HeldTransaction> _offline = new List<HeldTransaction>();
        private int _receiptNumber;

        public string Password { get; }
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public SpireTerminal(InformationHost informationHost, int port = DefaultPort, string password = "000000")
        {
            _informationHost = informationHost;
            Password = password;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => new Session(this, client.GetStream()).Run(client)) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        /// <summary>One till connection: its logon state and the messages of each command.</summary>
        private class Session
        {
            private readonly SpireTerminal _terminal;
            private readonly NetworkStream _stream;
            private bool _loggedOn;
            private bool _printOnPos;

            public Session(SpireTerminal terminal, NetworkStream stream)
            {
                _terminal = terminal;
                _stream = stream;
            }

            public void Run(TcpClient client)
            {
                using (client)
                {
                    try
                    {
                        while (true)
                        {
                            Answer(ReadFrame());
                        }
                    }
                    catch (Exception)
                    {
                        // the till closed the connection
                    }
                }
            }

            private void Answer(byte[] command)
            {
                if (command.Length < 2 || command[0] != 0x08)
                {
                    return;     // a late reply
                }
                if (command[1] == 0x02)
                {
                    if (Bcd(command, 2, 3) != int.Parse(_terminal.Password))
                    {
                        WriteFrame(0x84, 0x12);
                        return;
                    }
                    WriteFrame(Ack);
                    _loggedOn = true;
                    _printOnPos = (command[5] & 1) == 1;
                    var version = Encoding.ASCII.GetBytes(SoftwareVersion);
                    Send(Final(0, Concat(new byte[] { 0x60 }, BcdBytes(version.Length, 2), version)));
                    return;
                }
                if (!_loggedOn)
                {
                    WriteFrame(0x84, 0x11);
                    return;
                }
                switch (command[1])
                {
                    case 0x03:
                        WriteFrame(Ack);
                        _loggedOn = false;
                        Send(Final(0));
                        break;

                    case 0x04:
                        WriteFrame(Ack);
                        Transaction(false, Bcd(command, 2, 6));
                        break;

                    case 0x17:
                        if (Bcd(command, 2, 3) != int.Parse(_terminal.Password))
                        {
                            WriteFrame(0x84, 0x12);
                            return;
                        }
                        WriteFrame(Ack);
                        Transaction(true, Bcd(command, 5, 6));
                        break;

                    case 0x11:
                        WriteFrame(Ack);
                        int uploaded;
                        lock (_terminal._offline)
                        {
                            foreach (var held in _terminal._offline)
                            {
                                _terminal._informationHost.Add(held.MerchantId, held.TerminalId, held.ReceiptNumber, held.Amount,
                                    held.CardScheme, held.AuthorisationCode, held.ExpiryDate, held.StartDate);
                            }
                            uploaded = _terminal._offline.Count;
                            _terminal._offline.Clear();
                        }
                        Status(0, $"UPLOADED {uploaded} OFFLINE");
                        if (command.Length > 6 && command[5] == 0x8a && command[6] == 0x01)
                        {
                            Status(0, "RECONCILIATION OK");
                        }
                        Send(Final(0));
                        break;

                    case 0x1c:
                        WriteFrame(Ack);
                        Status(0, "SOFTWARE UP TO DATE");
                        Send(Final(0));
                        break;

                    default:
                        WriteFrame(0x84, 0x10);
                        break;
                }
            }

            private void Transaction(bool refund, int amount)
            {
                var outcome = amount % 100;
                var contactless = outcome == 8;
                var approved = outcome != 5;
                var authorisationCode = RandomNumberGenerator.GetInt32(1000000).ToString("000000");
                if (contactless)
                {
                    Status(33, "PRESENT CARD");
                    authorisationCode = "Y3";
                }
                else
                {
                    Status(15, "INSERT CARD");
                    if (outcome == 7 && Send(0x08, 0x10, 0xf1, 0x00, 0x0c).Length < 9)
                    {
                        approved = false;
                    }
                    if (outcome != 3)
                    {
                        Status(19, "ENTER PIN");
                        Status(39, "PIN ACCEPTED");
                    }
                    Status(4, "AUTHORISING");
                    if (outcome == 3)
                    {
                        approved &= Send(0x08, 0x10, 0xe1)[0] == 0x80;
                    }
                    if (outcome == 2)
                    {
                        Status(0, "CALL: 08001234567");
                        var reply = Send(0x08, 0x10, 0xe2);
                        approved &= reply[0] == 0x80 && reply.Length > 2;
                        authorisationCode = Encoding.ASCII.GetString(reply, 2, Math.Max(0, reply.Length - 2));
                    }
                }

                var receiptNumber = Interlocked.Increment(ref _terminal._receiptNumber);
                if (approved)
                {
                    Status(0, "APPROVAL " + authorisationCode);
                    var held = new HeldTransaction
                    {
                        MerchantId = MerchantId, TerminalId = TerminalId.ToString("00000000"), ReceiptNumber = receiptNumber,
                        Amount = amount, CardScheme = "VC", AuthorisationCode = authorisationCode, ExpiryDate = "2812", StartDate = "2201"
                    };
                    if (contactless)
                    {
                        lock (_terminal._offline) { _terminal._offline.Add(held); }
                    }
                    else
                    {
                        _terminal._informationHost.Add(held.MerchantId, held.TerminalId, receiptNumber, amount, held.CardScheme,
                            authorisationCode, held.ExpiryDate, held.StartDate);
                    }
                    if (_printOnPos)
                    {
                        var text = $"MERCHANT COPY\u00b9{(refund ? "REFUND" : "SALE")} {amount / 100}.{amount % 100:00}\u00b9MERCHANT ID: {MerchantId}\u00b9" +
                                   $"TERMINAL ID: {TerminalId:00000000}\u00b9AID: A0000000031010\u00b9PAN SEQ NO: 01\u00b9EXPIRY 12/28\u00b9AUTH: {authorisationCode}\u00b9\u00b6";
                        Send(Concat(new byte[] { 0x04, 0x02, 0x00 }, Encoding.Latin1.GetBytes(text)));
                    }
                }
                else
                {
                    Status(0, "DECLINED");
                }

                var emv = Concat(new byte[] { 0x4f, 0x07, 0xa0, 0x00, 0x00, 0x00, 0x03, 0x10, 0x10 },
                                 new byte[] { 0x9f, 0x06, 0x07, 0xa0, 0x00, 0x00, 0x00, 0x03, 0x10, 0x10, 0x9f, 0x26, 0x08 },
                                 RandomNumberGenerator.GetBytes(8), new byte[] { 0x9f, 0x4b, 0x81, 0x80 }, RandomNumberGenerator.GetBytes(128),
                                 new byte[] { 0x9f, 0x27, 0x01, 0x80 });
                var description = Encoding.ASCII.GetBytes("VISA CREDIT");
                Send(Final((byte)(approved ? 0x00 : 0x04), Concat(
                    new byte[] { 0x29 }, BcdBytes(TerminalId, 4),
                    new byte[] { 0x87 }, BcdBytes(receiptNumber % 10000, 2),
                    new byte[] { 0x22, 0x08, 0x47, 0x61, 0x73, 0xaa, 0xaa, 0xaa, 0x01, 0x19 },
                    new byte[] { 0x0e, 0x28, 0x12, 0x88, 0x03 },
                    new byte[] { 0xda, 0x02, (byte)(contactless ? 0x01 : 0x00), (byte)(contactless ? 0x00 : 0x08) },
                    new byte[] { 0x2a }, Encoding.ASCII.GetBytes(MerchantId.PadRight(15)),
                    new byte[] { 0xdb }, BcdBytes(description.Length, 1), description,
                    new byte[] { 0xd8 }, BcdBytes(emv.Length, 2), emv)));
            }

            private void Status(short number, string text)
            {
                Send(Concat(new byte[] { 0x06, 0x07, 0, 0, 0, 0 }, BitConverter.GetBytes(number), Encoding.ASCII.GetBytes(text)));
            }

            private static byte[] Final(byte result, byte[] fields = null)
            {
                return Concat(new byte[] { 0x08, 0x20, 0x00, 0x27, result }, fields ?? Array.Empty<byte>());
            }

            /// <summary>Sends one of the terminal's own messages and returns the till's reply.</summary>
            private byte[] Send(params byte[] message)
            {
                WriteFrame(message);
                return ReadFrame();
            }

            private void WriteFrame(params byte[] payload)
            {
                var length = BitConverter.GetBytes((short)payload.Length);
                Array.Reverse(length);
                var frame = Concat(new byte[] { 0x16, 0x16 }, length, payload);
                _stream.Write(frame, 0, frame.Length);
            }

            private byte[] ReadFrame()
            {
                var header = ReadExactly(4);
                if (header[0] != 0x16 || header[1] != 0x16)
                {
                    throw new IOException("Synchronisation error");
                }
                var length = (header[2] << 8) | header[3];
                if ((header[2] & 0x80) != 0)
                {
                    var more = ReadExactly(2);
                    length = ((header[2] & 0x7f) << 24) | (header[3] << 16) | (more[0] << 8) | more[1];
                }
                return ReadExactly(length);
            }

            private byte[] ReadExactly(int count)
            {
                var buffer = new byte[count];
                _stream.ReadExactly(buffer, 0, count);
                return buffer;
            }
        }

        private static int Bcd(byte[] source, int index, int length)
        {
            var value = 0;
            for (var i = index; i < index + length; i++)
            {
                value = value * 100 + (source[i] >> 4) * 10 + (source[i] & 0x0f);
            }
            return value;
        }

        private static byte[] BcdBytes(int value, int length)
        {
            var bytes = new byte[length];
            for (var i = length - 1; i >= 0; i--, value /= 100)
            {
                bytes[i] = (byte)(((value % 100 / 10) << 4) | (value % 10));
            }
            return bytes;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var all = new MemoryStream();
            foreach (var part in parts)
            {
                all.Write(part, 0, part.Length);
            }
            return all.ToArray();
        }
    }
}
