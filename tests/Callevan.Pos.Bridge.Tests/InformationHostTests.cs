/*
 * Checks that a driver fetches the detail of a held transaction from a local information host. The
 * helper points the driver's information settings at this instance's host. xUnit builds a new
 * instance of the class for each test, so each test gets its own host, and Dispose releases it.
 * Only a request that repeats the four identifying values of a held entry, and carries the host's
 * key, gets a detail back.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Callevan.Pos.Bridge;
using TerminalStandIns;
using Xunit;

namespace Callevan.Pos.Bridge.Tests
{
    public class InformationHostTests : IDisposable
    {
        /// <summary>
        /// Tests read the listening port back from Port, not from the value passed here.
        /// </summary>
        private readonly InformationHost _host = new InformationHost(0);

        /// <summary>
        /// The port argument only picks the driver type through the factory. The lookup itself goes
        /// to loopback, at the host's port, with the given key.
        /// </summary>
        private TerminalBase Driver(int port, string apiKey)
        {
            var terminal = TerminalFactory.Create(port);
            terminal.TerminalConfiguration.CallevanApiKey = apiKey;
            terminal.TerminalConfiguration.CallevanInformationHost = "127.0.0.1";
            terminal.TerminalConfiguration.CallevanInformationPort = _host.Port;
            return terminal;
        }

        [Theory]
        [InlineData(8080)]
        [InlineData(44443)]
        [InlineData(22000)]
        public void LooksUpAHeldTransaction(int port)
        {
            // The lookup below repeats the same four values given here. The expected card type
            // shows the host's "VD" coming back as VisaDebit.
            var held = _host.Add("1234567", "22160001", 42, 1250, "VD", "123456", "2812", "2301");
            var terminal = Driver(port, _host.ApiKey);

            Assert.True(terminal.GetTransactionDetail("1234567", "22160001", 42, 1250));
            var detail = terminal.TransactionDetail;
            Assert.Equal(held.CrossReference, detail.CrossReference);
            Assert.Equal(CardType.VisaDebit, detail.CardType);
            Assert.Equal("2812", detail.ExpiryDate);
            Assert.Equal("2301", detail.StartDate);
            Assert.Equal(held.CardTrackingToken, detail.CardTrackingToken);
            Assert.Equal("123456", detail.AuthorisationCode);
            Assert.Equal("AUTH CODE:123456", detail.AuthorisationMessage);
        }

        [Fact]
        public void RefusesWhatItDoesNotHold()
        {
            _host.Add("1234567", "22160001", 43, 900, "MC", "654321", "2812", "2301");

            var terminal = Driver(8080, _host.ApiKey);
            // The amount is 901 against the 900 that was added, and that alone makes the lookup
            // fail. The next line keeps every value but sends a key the host doesn't hold.
            Assert.False(terminal.GetTransactionDetail("1234567", "22160001", 43, 901));
            Assert.False(Driver(8080, "WRONG-KEY").GetTransactionDetail("1234567", "22160001", 43, 900));

            // No API key: no connection is tried, so not even a closed port gives an error
            var unconfigured = Driver(8080, string.Empty);
            // A listener is started and stopped, which leaves a loopback port with nothing
            // listening on it, so any connection attempt would fail and set LastError.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            unconfigured.TerminalConfiguration.CallevanInformationPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.False(unconfigured.GetTransactionDetail("1234567", "22160001", 43, 900));
            Assert.Null(unconfigured.LastError);
        }

        [Fact]
        public void ForceRefreshAsksAgain()
        {
            _host.Add("1234567", "22160001", 44, 700, "AM", "111111", "2812", "2301");
            var terminal = Driver(8080, _host.ApiKey);
            Assert.True(terminal.GetTransactionDetail("1234567", "22160001", 44, 700));

            // Swapping the key after a successful lookup shows which call goes back to the host.
            // Without forcing, the detail already fetched still gives true. A forced refresh asks
            // again and fails on the wrong key.
            terminal.TerminalConfiguration.CallevanApiKey = "WRONG-KEY";
            Assert.True(terminal.GetPostTransactionDetail(false));
            Assert.False(terminal.GetPostTransactionDetail(true));
        }

        public void Dispose()
        {
            _host.Dispose();
        }
    }
}
