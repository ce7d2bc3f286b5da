// Shared by the HTTPS terminal stand-ins (PAX, Kinetic): a self-signed certificate, and a web
// application on loopback serving HTTPS with it.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TerminalStandIns
{
    internal static class HttpsStandIn
    {
        /// <summary>JSON with the member names as written.</summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions();

        /// <summary>JSON whose content type names the windows-1252 character set, as some terminals send it.</summary>
        public static IResult Windows1252(object body)
        {
            return Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(body, Json), "application/json; charset=windows-1252");
        }

        public static X509Certificate2 Certificate(string subject, params string[] dnsNames)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (dnsNames.Length > 0)
            {
                var names = new SubjectAlternativeNameBuilder();
                foreach (var dnsName in dnsNames)
                {
                    names.AddDnsName(dnsName);
                }
                request.CertificateExtensions.Add(names.Build());
            }
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        public static WebApplication Start(int port, X509Certificate2 certificate, Action<WebApplication> map)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
            var app = builder.Build();
            map(app);
            app.StartAsync().Wait();
            return app;
        }

        public static int PortOf(WebApplication app)
        {
            return new Uri(app.Urls.First()).Port;
        }
    }
}
