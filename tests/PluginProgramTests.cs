// Issue 5: the plug-in program of part 003 (NORVOVAN-CA Plugin). The server tests run the program's own service
// (SigningServiceFactory, with the certificate its own loaders give) on a free port and talk to it over TLS; the signer
// tests call 003's DocumentSigner directly, behind the licence gate, as SigningWebSocketService creates it.
// Windows (certificate list, viewer, file dialog) need the DISPLAY that .ci/run gives (xvfb-run).
extern alias Plugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoRio.Model;
using PrivoRio.Signatures;
using WebSockets;
using WebSockets.Common;
using WebSockets.Server;
using Xunit;
using DocumentSigner = Plugin::WebSocketsCmd.Server.DocumentSigner;

namespace Security.Tests
{
    /// <summary>A TLS WebSocket client (certificate check off) for the programs' servers.</summary>
    internal class WsClient : IDisposable
    {
        private readonly SslStream ssl;
        public readonly string Head;

        public WsClient(int port, string path, string headers = "", bool upgrade = true)
        {
            // The callback accepts any server certificate, so the program's own localhost
            // certificate passes. With leaveInnerStreamOpen false, disposing the SslStream also
            // closes the network stream.
            ssl = new SslStream(new TcpClient("127.0.0.1", port).GetStream(), false, (s, c, ch, e) => true);
            ssl.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
            // A server that never answers fails the test after 60 seconds instead of hanging it.
            ssl.ReadTimeout = 60000;
            // Without upgrade this is a plain HTTP GET. Each extra header must end in "\r\n",
            // since the last "\r\n" closes the head.
            byte[] request = Encoding.UTF8.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + (upgrade ? "Upgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n" : "") + headers + "\r\n");
            ssl.Write(request, 0, request.Length);
            StringBuilder head = new StringBuilder();
            // Reads one byte at a time so that nothing past the blank line is consumed. Ask and
            // ReadRest read the rest of the stream afterwards. The loop also stops at end of
            // stream or after 4096 characters, so a head that never ends cannot hang the
            // constructor.
            while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 4096)
            {
                int b = ssl.ReadByte();
                if (b < 0) break;
                head.Append((char)b);
            }
            Head = head.ToString();
        }

        /// <summary>
        /// CopyTo returns only when the server closes the connection. It suits answers that close
        /// after the body, such as a file.
        /// </summary>
        public byte[] ReadRest() { MemoryStream rest = new MemoryStream(); ssl.CopyTo(rest); return rest.ToArray(); }

        /// <summary>Sends one text frame and returns the text frame that answers it.</summary>
        public string Ask(string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            MemoryStream frame = new MemoryStream();
            frame.WriteByte(0x81);
            // Client frames must carry the mask bit 0x80. Lengths under 126 fit in the 7 bits.
            // Longer ones use the 16-bit big-endian form, so this holds payloads of at most 65535
            // bytes. For example, 300 bytes is written as 0xFE, 0x01, 0x2C.
            if (payload.Length < 126) frame.WriteByte((byte)(0x80 | payload.Length));
            else { frame.WriteByte(0x80 | 126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
            // XOR with a zero mask leaves every byte unchanged, so the payload is written as it
            // is.
            frame.Write(new byte[4], 0, 4); // a zero mask
            frame.Write(payload, 0, payload.Length);
            ssl.Write(frame.ToArray(), 0, (int)frame.Length);

            // Expects the answer as one unmasked, unfragmented frame. Only the length bits of the
            // second byte are used.
            byte[] head = Read(2);
            int length = head[1] & 0x7F;
            // 126 announces a 16-bit length and 127 a 64-bit one. The 64-bit length is folded into
            // an int.
            if (length == 126) { byte[] l = Read(2); length = (l[0] << 8) | l[1]; }
            else if (length == 127) { length = 0; foreach (byte b in Read(8)) length = (length << 8) | b; }
            return Encoding.UTF8.GetString(Read(length));
        }

        private byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            // Read may return fewer bytes than asked for, so this loops until count bytes have
            // arrived. A return of 0 means the server closed, which throws rather than returning a
            // short buffer.
            for (int read = 0, n; read < count; read += n)
                if ((n = ssl.Read(buffer, read, count - read)) == 0) throw new EndOfStreamException();
            return buffer;
        }

        public void Dispose() { ssl.Dispose(); }
    }

    internal static class ProgramHost
    {
        /// <summary>Calls one of a program's private certificate loaders, after giving the program the logger it writes to.</summary>
        public static X509Certificate2 LoadCertificate(Type program, string loggerField, string loggerType, string loader)
        {
            // The logger must be set before the loader runs, because the loader writes to it.
            // Field and method are private statics found by name, so renaming either in the
            // program makes these calls fail with a null reference.
            program.GetField(loggerField, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, NewLogger(program, loggerType));
            return (X509Certificate2)program.GetMethod(loader, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        public static IWebSocketLogger NewLogger(Type program, string loggerType)
        {
            return (IWebSocketLogger)Activator.CreateInstance(program.Assembly.GetType(loggerType));
        }

        /// <summary>What a trace listener writes to the console for one plain message.</summary>
        public static string Traced(TraceListener listener, string message)
        {
            // Console.Out is restored in finally, so a throwing listener cannot leave the console
            // redirected for later tests.
            TextWriter console = Console.Out;
            StringWriter written = new StringWriter();
            Console.SetOut(written);
            try { listener.TraceEvent(null, "test", TraceEventType.Information, 0, message); }
            finally { Console.SetOut(console); }
            return written.ToString();
        }

        /// <summary>
        /// CodeBase is a file URI; LocalPath turns it into a path. The program's files, such as
        /// icon.ico, are read from this folder.
        /// </summary>
        public static string Folder(Type program) { return Path.GetDirectoryName(new Uri(program.Assembly.CodeBase).LocalPath); }

        /// <summary>Starts the program's own service factory (its folder, logger) on a free port, as its Main does on its fixed ports.</summary>
        public static WebServer Start(Type program, string factoryType, string loggerType, X509Certificate2 certificate, out int port)
        {
            IWebSocketLogger logger = NewLogger(program, loggerType);
            // The factory is built with (folder, logger), the constructor Activator finds by those
            // argument types.
            IServiceFactory factory = (IServiceFactory)Activator.CreateInstance(program.Assembly.GetType(factoryType), Folder(program), logger);
            WebServer server = new WebServer(factory, logger);
            // A free port keeps the tests off the program's fixed ports and off each other.
            server.Listen(port = TestCerts.FreePort(), certificate);
            return server;
        }

        /// <summary>DocumentSigner.CreateJsonResult's form: the answer of the gate, the licence and the options.</summary>
        public static string Answer(int code, string message)
        {
            // The tests compare whole strings. The quoted code, the spaces after the colons and
            // the empty content must match the program's output character for character.
            return "{\"data\":[{\"code\": \"" + code + "\", \"content\": \"\", \"message\": \"" + message + "\"}]}";
        }

        /// <summary>A licence signed by a certificate of the test's own (with the suite's own XML signer), base64.</summary>
        public static string OwnLicence(X509Certificate2 own, string xml)
        {
            // Sign returns 0 on success; anything else fails the setup of the test.
            Assert.Equal(0, new Xml(Encoding.UTF8.GetBytes(xml)).Sign(out byte[] signed, own, null));
            return Convert.ToBase64String(signed);
        }
    }

    /// <summary>A SoftHSM token holding the certificate, its driver named "softhsm2" in the code's own settings file and found
    /// as softhsm2.dll in the working folder (as on Windows, where the driver sits in the system folder).</summary>
    internal class SoftHsmToken : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "softhsm-" + Guid.NewGuid().ToString("N"));
        private readonly string oldDirectory = Environment.CurrentDirectory;

        public SoftHsmToken(X509Certificate2 cert)
        {
            Directory.CreateDirectory(Path.Combine(dir, "tokens"));
            // Tokens go to the temporary folder, which Dispose deletes.
            File.WriteAllText(Path.Combine(dir, "softhsm2.conf"), "directories.tokendir = " + Path.Combine(dir, "tokens") + "\n");
            // The SoftHSM library reads this variable, and so do the tools started below, which
            // inherit the environment.
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"));
            File.WriteAllBytes(Path.Combine(dir, "cert.der"), cert.RawData);
            // The pins given here are the ones pkcs11-tool logs in with on the next line.
            Run("softhsm2-util", "--init-token --free --label PrivoRio --pin 1234 --so-pin 5678");
            Run("pkcs11-tool", "--module /usr/lib/softhsm/libsofthsm2.so --login --pin 1234 --write-object cert.der --type cert --id 01 --label signer");
            // The code looks for a driver named softhsm2 as softhsm2.dll in the working folder.
            // This link in the token folder lets it load the Linux library under that name.
            Run("ln", "-s /usr/lib/softhsm/libsofthsm2.so softhsm2.dll");
            // The settings folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(GeneralService.GetFileConfigLocal()));
            File.WriteAllText(GeneralService.GetFileConfigLocal(), "{\"dllList\":\"softhsm2\"}");
            // The current folder changes last, after the files it points to exist. It is
            // process-wide, so anything relying on the current folder must not run while a token
            // is open. Dispose restores it first.
            Environment.CurrentDirectory = dir;
        }

        private void Run(string program, string args)
        {
            Process process = Process.Start(new ProcessStartInfo(program, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // The output of both streams goes into the failure message.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, program + " " + args + ": " + output);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", null);
            File.Delete(GeneralService.GetFileConfigLocal());
            // A folder that cannot be deleted does not fail the test.
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }

    // the server's services share static state: run with the other server tests, one at a time
    [Collection("PluginProtocol")]
    public class PluginServerTests : IDisposable
    {
        private static readonly Type Program = typeof(Plugin::WebSocketsCmd.Program);
        private readonly WebServer server;
        private readonly int port;

        public PluginServerTests()
        {
            // Each test gets its own server on its own port, disposed after the test.
            X509Certificate2 cert = ProgramHost.LoadCertificate(Program, "logger", "FileLogging.FileWebSocketLogger", "LoadMediumCertificate");
            server = ProgramHost.Start(Program, "ServiceHosting.SigningServiceFactory", "FileLogging.FileWebSocketLogger", cert, out port);
        }

        public void Dispose() { server.Dispose(); }

        private static string Request(int function, params string[] args)
        {
            // The callback "cb" comes back after a "*" at the end of each answer.
            return JsonConvert.SerializeObject(new { functionID = function, funcCallback = "cb", args });
        }

        [Fact]
        public void Start_TheThreeLoadersGiveTheLocalhostCertificate()
        {
            foreach (string loader in new[] { "LoadMediumCertificate", "LoadBasicCertificate", "LoadOuterCertificate" })
            {
                X509Certificate2 cert = ProgramHost.LoadCertificate(Program, "logger", "FileLogging.FileWebSocketLogger", loader);
                Assert.Equal("CN=localhost", cert.Subject);
                Assert.True(cert.HasPrivateKey);
                Assert.Equal(2048, cert.PublicKey.Key.KeySize);
                // subjectAltName: DNS localhost, IP 127.0.0.1
                Assert.Equal("301182096C6F63616C686F737487047F000001", BitConverter.ToString(cert.Extensions["2.5.29.17"].RawData).Replace("-", ""));
            }
        }

        [Fact]
        public void Heartbeat_AndBadJson()
        {
            using (WsClient ws = new WsClient(port, "/"))
            {
                Assert.StartsWith("HTTP/1.1 101", ws.Head);
                Assert.Equal("pong", ws.Ask("ping"));
                // When the callback cannot be read, the answer ends in "*getLastError" instead of
                // the request's callback. This happens even for valid JSON without the key.
                string parseError = ProgramHost.Answer(-1, "Can not parse json") + "*getLastError";
                Assert.Equal(parseError, ws.Ask("{\"functionID\":7,"));
                Assert.Equal(parseError, ws.Ask("{\"functionID\":7,\"args\":[]}")); // no callback key
            }
            // a plain trace message with braces is written as it is; bytes with line breaks come back as text with them
            Assert.Contains("{\"a\":1}", ProgramHost.Traced(new Plugin::WebSocketsCmd.CustomConsoleTraceListener(), "{\"a\":1}"));
            Assert.Equal("a\r\nb\n", new Plugin::WebSocketsCmd.Server.JsonConverter().Bytes2String(Encoding.UTF8.GetBytes("a\r\nb\n")));
        }

        [Fact]
        public void CheckPlugin_Version_SetLicenseKey_CheckPluginAdvanced()
        {
            using (TestCa ca = new TestCa("Own Licence CA"))
            using (WsClient ws = new WsClient(port, "/", "Origin: https://ky-so.example.vn\r\n"))
            {
                // Function 7 answers 1 and function 11 the program's VERSION.
                Assert.Equal("1*cb", ws.Ask(Request(7)));
                Assert.Equal(Plugin::WebSocketsCmd.Program.VERSION + "*cb", ws.Ask(Request(11)));

                string own = ProgramHost.OwnLicence(ca.Issue("/CN=NORVOVAN Digital Signature").WithKey,
                    "<License><domain>nil</domain><startDate>nil</startDate><endDate>nil</endDate></License>");
                // Base64 XML that carries no signature.
                string unsigned = Convert.ToBase64String(Encoding.UTF8.GetBytes("<License><domain>nil</domain></License>"));
                // a licence of our own: the thumbprint check fails, and the code leaves the reason empty
                Assert.Equal(ProgramHost.Answer(-1, "") + "*cb", ws.Ask(Request(6, own)));
                Assert.Equal(ProgramHost.Answer(-1, "Luu ??, Khong tim thay thong tin Xml Certificate") + "*cb", ws.Ask(Request(6, unsigned)));
                Assert.Equal(ProgramHost.Answer(-1, "Xe18") + "*cb", ws.Ask(Request(6)));

                // no User-Agent: refused; with one, the licence server's key cannot be read and the code's fallback answers
                Assert.Equal("SignalReturn:{\"status\" : \"ERR_LICENSE_OVER_LIMIT\"}*cb", ws.Ask(Request(13, "xin chao")));
            }
            using (WsClient ws = new WsClient(port, "/", "User-Agent: Mozilla/5.0\r\n"))
                Assert.Equal("SignalReturn:1*cb", ws.Ask(Request(13, "xin chao")));
        }

        [Fact]
        public void OtherFunctions_WithoutLicence_AreRefused()
        {
            // The Origin header's value ends the refusal message; without the header, the message
            // ends after the colon and space.
            using (WsClient ws = new WsClient(port, "/", "Origin: https://ky-so.example.vn\r\n"))
                foreach (int function in new[] { 0, 1, 5, 29, 34, 39 })
                    Assert.Equal(ProgramHost.Answer(-1, "License not set for: https://ky-so.example.vn") + "*cb", ws.Ask(Request(function)));
            using (WsClient ws = new WsClient(port, "/"))
                Assert.Equal(ProgramHost.Answer(-1, "License not set for: ") + "*cb", ws.Ask(Request(0)));
        }

        [Fact]
        public void HttpGetsAFileOfTheProgramsFolder_AndAnotherPathIsABadRequest()
        {
            using (WsClient http = new WsClient(port, "/icon.ico", upgrade: false))
            {
                Assert.StartsWith("HTTP/1.1 200", http.Head);
                // ReadRest gives the whole body, which must equal the file's bytes.
                Assert.Equal(File.ReadAllBytes(Path.Combine(ProgramHost.Folder(Program), "icon.ico")), http.ReadRest());
            }
            // An upgrade on any path but "/" is refused with 400.
            using (WsClient ws = new WsClient(port, "/chat"))
                Assert.StartsWith("HTTP/1.1 400", ws.Head);
        }
    }

    public class PluginSignerFixture : IDisposable
    {
        public readonly TestCa Ca = new TestCa("Plugin Test CA");
        public readonly TestLeaf Leaf;
        public readonly byte[] Pdf;

        public PluginSignerFixture()
        {
            Leaf = Ca.Issue("/CN=Nguyen Van A/UID=MST:0101234567");
            // Two pages, so that page 2 and PagesArray [1,2] exist.
            Pdf = PdfTests.MakePdf(2);
        }

        public void Dispose() { Ca.Dispose(); }
    }

    /// <summary>
    /// These tests replace the user certificate store and the signer's static options, so they run
    /// one at a time with the other CertStore tests.
    /// </summary>
    [Collection("CertStore")]
    public class PluginSignerTests : IClassFixture<PluginSignerFixture>, IDisposable
    {
        private const string Doc = "<Root><Body>b</Body></Root>";
        private readonly PluginSignerFixture f;
        private readonly DocumentSigner signer = new DocumentSigner(ProgramHost.NewLogger(typeof(Plugin::WebSocketsCmd.Program), "FileLogging.FileWebSocketLogger"));
        private readonly X509Certificate2 cert;
        private readonly string serial;

        public PluginSignerTests(PluginSignerFixture fixture)
        {
            f = fixture;
            cert = f.Leaf.WithKey;
            serial = cert.GetSerialNumberString();
            // The store holds only this leaf. Calls without a serial therefore find exactly one
            // certificate.
            TestCerts.SetUserStore(cert);
        }

        public void Dispose()
        {
            // Resets the store and the static options, so later tests start from an empty store,
            // "en" and all flags off.
            TestCerts.SetUserStore();
            DocumentSigner.LANGUAGE = "en";
            DocumentSigner.GetCertOnlyFromToken = DocumentSigner.GetCertByPkcs11 = DocumentSigner.ShowCertListDialog = false;
        }

        private static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        /// <summary>
        /// Day first, 24-hour clock, the form the time arguments are passed in.
        /// </summary>
        private static string Time(DateTime t) { return t.ToString("dd/MM/yyyy HH:mm:ss"); }

        // the signed data of an answer with code 0
        internal static byte[] Data(string answer)
        {
            JObject result = JObject.Parse(answer);
            // The answer goes into the failure message.
            Assert.True((int)result["code"] == 0, answer);
            return Convert.FromBase64String((string)result["data"]);
        }

        private static List<string> Items(string answer) { return JsonConvert.DeserializeObject<List<string>>(answer); }

        private static int ValidPdfSignatures(byte[] pdf) { return PdfTests.Signatures(pdf).Count; }

        private void AssertCms(byte[] signed, byte[] content)
        {
            SignedCms cms = new SignedCms();
            cms.Decode(signed);
            // true checks the signature alone, without building a chain to the test CA, which the
            // machine does not trust.
            cms.CheckSignature(true);
            Assert.Equal(content, cms.ContentInfo.Content);
            Assert.Equal(cert.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
        }

        private bool VerifyHash(byte[] digest, byte[] signature)
        {
            // SHA-1 with PKCS#1 v1.5 padding, the form the hash signatures are checked against.
            return ((RSA)f.Leaf.Cert.PublicKey.Key).VerifyHash(digest, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }

        [Fact]
        public void GetCertInfo_AndSignEachKind()
        {
            JObject info = JObject.Parse(signer.GetCertInfo(new JArray("0")));
            Assert.Equal(serial, (string)info["serial"]);
            Assert.Equal("0101234567", (string)info["taxNumber"]);

            Assert.True(Xml.Verify(Data(signer.SignXML(new JArray(B64(Doc), "{\"CertificateSerial\":\"" + serial + "\",\"TagSigning\":\"Body\"}")))));
            byte[] content = Encoding.UTF8.GetBytes("nội dung");
            AssertCms(Data(signer.SignCMS(new JArray(Convert.ToBase64String(content)))), content);
            // SignHash is given the SHA-1 digest, not the content.
            byte[] digest = new SHA1Managed().ComputeHash(content);
            Assert.True(VerifyHash(digest, Data(signer.SignHash(new JArray(Convert.ToBase64String(digest))))));
            Assert.True(new Office().Verify(Data(signer.SignOffice(new JArray(Convert.ToBase64String(OfficeStubTests.MakeDocx("a")))))));

            string options = "{\"CertificateSerial\":\"" + serial + "\",\"page\":2,\"llx\":50,\"lly\":50,\"urx\":250,\"ury\":120,\"SigVisible\":true,"
                + "\"Signer\":\"Nguyễn Văn A\",\"Description\":\"Ký thử\",\"SigColorRGB\":\"255,0,0\",\"SigTextSize\":9}";
            Assert.Equal(1, ValidPdfSignatures(Data(signer.SignPDF(new JArray(Convert.ToBase64String(f.Pdf), options)))));
            Assert.Equal(2, ValidPdfSignatures(Data(signer.SignPDFMutilplePages(new JArray(Convert.ToBase64String(f.Pdf), "{\"PagesArray\":[1,2],\"llx\":50,\"lly\":50,\"urx\":250,\"ury\":120}")))));

            // a page past the end, and no PDF at all
            Assert.Equal("{\"code\":7,\"data\":\"\",\"type\":null,\"error\":\"ERR_ALREADY_SIGNED\",\"serial\":null}", signer.SignPDF(new JArray(Convert.ToBase64String(f.Pdf), "{\"page\":5}")));
            Assert.Equal("{\"code\":3,\"data\":\"\",\"type\":null,\"error\":\"MORE_THAN_ONE_CERT\",\"serial\":null}", signer.SignPDF(new JArray(B64("not a pdf"))));
        }

        [Fact]
        public void SignArrData_EachType_AndSignArrDataAdvanced_MixedList()
        {
            string Arr(params string[] items) => JsonConvert.SerializeObject(items);
            byte[] content = Encoding.UTF8.GetBytes("tài liệu");
            string pdf = Convert.ToBase64String(f.Pdf), docx = Convert.ToBase64String(OfficeStubTests.MakeDocx("a")), text = Convert.ToBase64String(content);
            byte[] digest = new SHA1Managed().ComputeHash(content);

            Assert.Equal(1, ValidPdfSignatures(Data(Items(signer.SinArrData(new JArray(Arr(pdf), "pdf", serial, "0", "{\"page\":1}")))[0])));
            foreach (string type in new[] { "cms", "txt" })
                AssertCms(Data(Items(signer.SinArrData(new JArray(Arr(text), type, serial)))[0]), content);
            Assert.All(Items(signer.SinArrData(new JArray(Arr(B64(Doc), B64("<a>2</a>")), "xml", serial))), a => Assert.True(Xml.Verify(Data(a))));
            foreach (string type in new[] { "docx", "xlsx", "pptx" })
                Assert.True(new Office().Verify(Data(Items(signer.SinArrData(new JArray(Arr(docx), type, serial)))[0])));
            Assert.True(VerifyHash(digest, Data(Items(signer.SinArrData(new JArray(Arr(Convert.ToBase64String(digest)), "hash", serial, "1")))[0])));

            string items = Arr(
                JsonConvert.SerializeObject(new { type = "pdf", data = pdf, sigOptions = "{\"page\":1,\"SigVisible\":true}" }),
                JsonConvert.SerializeObject(new { type = "xml", data = B64(Doc) }),
                JsonConvert.SerializeObject(new { type = "cms", data = text }),
                JsonConvert.SerializeObject(new { type = "docx", data = docx }),
                JsonConvert.SerializeObject(new { type = "hash", data = Convert.ToBase64String(digest) }),
                JsonConvert.SerializeObject(new { type = "cmsdetached", data = text }));
            List<JObject> answers = Items(signer.SinArrDataAdvanced(new JArray(items, serial))).Select(JObject.Parse).ToList();
            Assert.Equal(new[] { "pdf", "xml", "cms", "docx", "hash", "cmsdetached" }, answers.Select(a => (string)a["type"]));
            Assert.All(answers, a => Assert.Equal(serial, (string)a["serial"]));
            Assert.Equal(1, ValidPdfSignatures(Data(answers[0].ToString())));
            Assert.True(Xml.Verify(Data(answers[1].ToString())));
            AssertCms(Data(answers[2].ToString()), content);
            Assert.True(new Office().Verify(Data(answers[3].ToString())));
            Assert.True(VerifyHash(digest, Data(answers[4].ToString())));
            Assert.True(VerifyHash(digest, Data(answers[5].ToString()))); // sha1 of the data, then signed

            // two certificates and no serial: the list opens, the user cancels, and nothing is signed (11)
            TestCerts.SetUserStore(cert, f.Ca.Issue("/CN=Second Signer").WithKey);
            // The handler is set up before the call that opens the window.
            CertificateWindowStubTests.WhenWindowOpens("Certificate", form => ((Button)form.CancelButton).PerformClick());
            Assert.Equal(new[] { "{\"code\":11,\"data\":\"\",\"type\":null,\"error\":\"ERR_READ_FILE\",\"serial\":null}" }, Items(signer.SinArrDataAdvanced(new JArray(items, null))));
            // no certificate at all
            TestCerts.SetUserStore();
            Assert.Equal(new[] { "{\"code\":2,\"data\":\"\",\"type\":null,\"error\":\"BAD_PASSWORD\",\"serial\":null}" }, Items(signer.SinArrDataAdvanced(new JArray(items, serial))));
        }

        [Fact]
        public void CertificateChecks_AgainstLocalServices()
        {
            using (RevocationSetup r = new RevocationSetup("Plugin Revocation CA"))
            {
                TestCa ca = r.Ca; TestHttpServer http = r.Http; int ocspPort = r.OcspPort; string ocspUrl = r.OcspUrl; TestLeaf good = r.Good, revoked = r.Revoked;
                TestCerts.SetUserStore(good.WithKey);
                string goodSerial = good.Cert.GetSerialNumberString(), now = Time(DateTime.Now);

                Assert.Equal(0, signer.CheckValidTime(new JArray(goodSerial, now)));
                Assert.Equal(0, signer.CheckValidTimeBase64(new JArray(good.Base64, now)));
                Assert.NotEqual(0, signer.CheckValidTimeBase64(new JArray(good.Base64, Time(DateTime.Now.AddYears(2)))));
                // The OCSP responder runs only inside this block. The CRL checks after it need
                // only the HTTP server.
                using (ca.StartOcspResponder(ocspPort))
                {
                    Assert.Equal(0, signer.CheckOCSP(new JArray(goodSerial, now, ocspUrl)));
                    Assert.Equal(4, signer.CheckOCSPBase64(new JArray(revoked.Base64, now, null)));
                    Assert.Equal(0, signer.ValidateCertificate(new JArray(goodSerial, now, null)));
                    Assert.Equal(4, signer.ValidateCertificateBase64(new JArray(revoked.Base64, now, null)));
                }
                Assert.Equal(0, signer.CheckCRL(new JArray(goodSerial, now, http.Url + "ca.crl", null)));
                // The CRL is passed as base64 in place of a URL.
                Assert.Equal(4, signer.CheckCRLBase64(new JArray(revoked.Base64, now, null, Convert.ToBase64String(ca.Crl()))));
                Assert.Equal(1, signer.CheckCRLBase64(new JArray(revoked.Base64))); // too few arguments: the code's 1
            }
        }

        [Fact]
        public void Options_Language_IgnoreList_CertificateSources_Token_ComputerInfo()
        {
            Assert.Equal(ProgramHost.Answer(1, "SUCCESS"), signer.SetLanguage(new JArray("vi_vn")));
            Assert.Equal("vi_vn", DocumentSigner.LANGUAGE);
            Assert.Equal(ProgramHost.Answer(-1, "Xe19"), signer.SetLanguage(new JArray()));

            // function 29, as SigningWebSocketService runs it
            List<string> ignoreList = DocumentSigner.JArrayToArray(new JArray("[\"a.pdf\",\"b.xml\"]"));
            // The first argument holds the list as a JSON string.
            DocumentSigner.IgnoreListFiles = JsonConvert.DeserializeObject<List<string>>((ignoreList.Count > 0) ? ignoreList[0] : null);
            Assert.Equal(new[] { "a.pdf", "b.xml" }, DocumentSigner.IgnoreListFiles);

            // 37: the list opens even for one certificate (the user cancels); 35: only token certificates, and no token here
            Assert.Equal(ProgramHost.Answer(1, "Thiết lập thành công"), signer.SetShowCertListDialog(new JArray("1")));
            CertificateWindowStubTests.WhenWindowOpens("Chứng thư số", form => ((Button)form.CancelButton).PerformClick());
            // After the cancel, GetCertInfo answers with an empty string.
            Assert.Equal("", signer.GetCertInfo(new JArray("0")));
            signer.SetShowCertListDialog(new JArray("0"));
            Assert.Equal(ProgramHost.Answer(1, "SUCCESS"), signer.SetGetCertFromUsbToken(new JArray("1")));
            Assert.Equal(ProgramHost.Answer(1, "SUCCESS"), signer.SetGetCertByPkcs11(new JArray("1")));
            Assert.True(DocumentSigner.GetCertOnlyFromToken && DocumentSigner.GetCertByPkcs11);
            // With only token certificates allowed and no token present, even an empty list gets
            // one code 2 item.
            Assert.Equal("[\"{\\\"code\\\":2,\\\"data\\\":\\\"\\\",\\\"type\\\":null,\\\"error\\\":\\\"BAD_PASSWORD\\\",\\\"serial\\\":null}\"]",
                signer.SinArrDataAdvanced(new JArray("[]", null)));
            Assert.Equal(ProgramHost.Answer(-1, "Xe17"), signer.SetGetCertByPkcs11(new JArray()));

            // 34 with a SoftHSM token holding the certificate, and with none
            Assert.Equal(-1, signer.CheckToken());
            // Only the certificate, without its key, is written to the token.
            using (new SoftHsmToken(f.Leaf.Cert))
                Assert.Equal(1, signer.CheckToken());

            Assert.Equal(Environment.MachineName, (string)JObject.Parse(PrivoRio.Common.Utils.GetComputerInfo())["ComputerName"]);
        }

        [Fact]
        public void Windows_CertificateViewer_AndChooseFile()
        {
            bool shown = false;
            CertificateWindowStubTests.WhenWindowOpens("Certificate", form => { shown = form.Controls.OfType<TextBox>().Single().Text.Contains("Nguyen Van A"); form.Close(); });
            Assert.Equal(1, signer.ShowCertificateViewer(new JArray(f.Leaf.Base64)));
            // ShowCertificateViewer returns before the window is closed. This waits up to 100 ×
            // 100 ms = 10 s for the handler to run.
            for (int i = 0; i < 100 && !shown; i++) System.Threading.Thread.Sleep(100);
            Assert.True(shown);

            // A unique name, so runs cannot collide; the file is deleted in finally.
            string file = Path.Combine(Path.GetTempPath(), "chon-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "tệp");
            try
            {
                CertificateWindowStubTests.WhenWindowOpens("Open", form =>
                {
                    // The name box is the combo box at the same height as its label.
                    Label label = form.Controls.OfType<Label>().Single(l => l.Text == "File name:");
                    form.Controls.OfType<ComboBox>().Single(c => c.Top == label.Top).Text = file;
                    ((Button)form.AcceptButton).PerformClick();
                });
                JObject chosen = JObject.Parse(signer.ChooseFile());
                Assert.Equal(file, (string)chosen["path"]);
                Assert.Equal("tệp", Encoding.UTF8.GetString(Convert.FromBase64String((string)chosen["base64"])));

                CertificateWindowStubTests.WhenWindowOpens("Open", form => ((Button)form.CancelButton).PerformClick());
                Assert.Equal("", signer.ChooseFile());
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
