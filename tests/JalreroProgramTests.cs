// Issue 6: the NORVOVAN-JALRERO program of part 005. The server tests run the program's own ServiceFactory (with the
// certificate its own loaders give) on a free port; behind the licence gate, the DocumentSigner linked from 003 is
// called directly, as WebSocketHandler creates it.
extern alias Jalrero;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoRio.Signatures;
using WebSockets;
using Xunit;
using DocumentSigner = Jalrero::WebSocketsCmd.Server.DocumentSigner;

namespace Security.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection never run in parallel, so these server tests do not
    /// overlap with others sharing this protocol collection.
    /// </summary>
    [Collection("PluginProtocol")]
    public class JalreroServerTests : IDisposable
    {
        private static readonly Type Program = typeof(Jalrero::WebSocketsCmd.Program);
        private readonly WebServer server;
        private readonly int port;

        public JalreroServerTests()
        {
            X509Certificate2 cert = ProgramHost.LoadCertificate(Program, "_log", "FileLogging.FileLogger", "LoadDefaultCertificate");
            // The server gets the certificate the program's own default loader gives, and port
            // receives the free port it listens on.
            server = ProgramHost.Start(Program, "ServiceFactories.ServiceFactory", "FileLogging.FileLogger", cert, out port);
        }

        public void Dispose() { server.Dispose(); }

        private static string Request(int type, params string[] args)
        {
            // Each request is {"functionID":n,"args":[...]}; with no args the array is empty, not
            // absent.
            return JsonConvert.SerializeObject(new { functionID = type, args });
        }

        [Fact]
        public void Start_EveryAppIdsLoaderGivesTheLocalhostCertificate()
        {
            // Every loader must give the same localhost certificate with its private key, or the
            // TLS server could not start for that app.
            foreach (string loader in new[] { "LoadDefaultCertificate", "LoadCertificateForApp1", "LoadCertificateForApp2", "LoadCertificateForApp3" })
            {
                X509Certificate2 cert = ProgramHost.LoadCertificate(Program, "_log", "FileLogging.FileLogger", loader);
                Assert.Equal("CN=localhost", cert.Subject);
                Assert.True(cert.HasPrivateKey);
            }
        }

        [Fact]
        public void Heartbeat_AndBadJson()
        {
            using (WsClient ws = new WsClient(port, "/"))
            {
                Assert.Equal("pong", ws.Ask("ping"));
                // A truncated document and valid JSON without functionID get the same -1 answer,
                // so both must fail parsing the request shape.
                Assert.Equal(ProgramHost.Answer(-1, "Can not parse json"), ws.Ask("{\"functionID\":"));
                Assert.Equal(ProgramHost.Answer(-1, "Can not parse json"), ws.Ask("{\"type\":2,\"data\":[]}"));
            }
            // The trace listener must pass the message text through unchanged.
            Assert.Contains("{\"a\":1}", ProgramHost.Traced(new Jalrero::WebSocketsCmd.CustomConsoleTraceListener(), "{\"a\":1}"));
        }

        [Fact]
        public void PluginPresent_Version_SetLicenseKey()
        {
            using (TestCa ca = new TestCa("NORVOVAN Certification Authority"))
            using (WsClient ws = new WsClient(port, "/", "Origin: https://ky-so.example.vn\r\n"))
            {
                // Types 2 and 4 answer before any licence is set.
                Assert.Equal("1", ws.Ask(Request(2)));
                Assert.Equal("1.0.0", ws.Ask(Request(4)));
                string own = ProgramHost.OwnLicence(ca.Issue("/CN=NORVOVAN SOFTWARE - NORVOVAN CA - TEST SIGN").WithKey,
                    "<License><DonViDuocCap>*</DonViDuocCap><NgayBatDau>00:00:00</NgayBatDau><NgayKetThuc>00:00:00</NgayKetThuc></License>");
                // a licence of our own: the thumbprint check fails, and the code leaves the reason empty
                Assert.Equal(ProgramHost.Answer(-1, ""), ws.Ask(Request(1, own)));
                // Base64 XML with no signature fails with its own message, unlike a signed licence
                // whose thumbprint check fails.
                Assert.Equal(ProgramHost.Answer(-1, "The license invalid"),
                    ws.Ask(Request(1, Convert.ToBase64String(Encoding.UTF8.GetBytes("<License><DonViDuocCap>*</DonViDuocCap></License>")))));
            }
        }

        [Fact]
        public void OtherTypes_WithoutLicence_AreRefused()
        {
            using (WsClient ws = new WsClient(port, "/", "Origin: https://ky-so.example.vn\r\n"))
                foreach (int type in new[] { 0, 3, 5, 6 })
                    Assert.Equal(ProgramHost.Answer(-1, "License not set for: https://ky-so.example.vn"), ws.Ask(Request(type)));
        }
    }

    /// <summary>
    /// Each test replaces the user certificate store, so tests that touch it share one collection
    /// and never run together.
    /// </summary>
    [Collection("CertStore")]
    public class JalreroSignerTests : IClassFixture<PluginSignerFixture>, IDisposable
    {
        private readonly PluginSignerFixture f;

        public JalreroSignerTests(PluginSignerFixture fixture) { f = fixture; }

        public void Dispose() { TestCerts.SetUserStore(); }

        [Fact]
        public void BehindTheGate_CertInfo_SignArrDataAdvanced_ValidTime_Token()
        {
            X509Certificate2 cert = f.Leaf.WithKey;
            string serial = cert.GetSerialNumberString();
            TestCerts.SetUserStore(cert);
            DocumentSigner signer = new DocumentSigner(ProgramHost.NewLogger(typeof(Jalrero::WebSocketsCmd.Program), "FileLogging.FileLogger"));

            // The answer is a JSON object whose serial must match the certificate placed in the
            // store.
            Assert.Equal(serial, (string)JObject.Parse(signer.GetCertInfo(new JArray("0")))["serial"]);

            // The items are a JSON array of JSON-encoded strings, not of objects.
            string items = JsonConvert.SerializeObject(new[]
            {
                JsonConvert.SerializeObject(new { type = "xml", data = Convert.ToBase64String(Encoding.UTF8.GetBytes("<a>1</a>")) }),
                JsonConvert.SerializeObject(new { type = "txt", data = Convert.ToBase64String(Encoding.UTF8.GetBytes("văn bản")) }),
                JsonConvert.SerializeObject(new { type = "cmsdetached", data = Convert.ToBase64String(Encoding.UTF8.GetBytes("văn bản")) }),
            });
            // Answers come back as a list of JSON strings in input order, each with code, type and
            // data.
            List<JObject> answers = JsonConvert.DeserializeObject<List<string>>(signer.SinArrDataAdvanced(new JArray(items, serial))).Select(JObject.Parse).ToList();
            Assert.Equal(new[] { 0, 0, 0 }, answers.Select(a => (int)a["code"]));
            Assert.Equal(new[] { "xml", "txt", "cmsdetached" }, answers.Select(a => (string)a["type"]));
            Assert.True(Xml.Verify(Convert.FromBase64String((string)answers[0]["data"])));

            // The time must be in dd/MM/yyyy HH:mm:ss; the current time inside the leaf's validity
            // gives 0.
            Assert.Equal("0", signer.CheckValidTimeBase64(new JArray(f.Leaf.Base64, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"))).ToString());
            // -1 means no token; it must become 1 while the software token exists and drop back
            // once it is disposed.
            Assert.Equal("-1", signer.CheckToken().ToString());
            using (new SoftHsmToken(f.Leaf.Cert))
                Assert.Equal("1", signer.CheckToken().ToString());
        }
    }
}
