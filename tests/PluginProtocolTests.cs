// PluginProtocol (issue 4): the WebSocket server library and PluginConfig, through a small service of the test's own.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PluginConfig;
using WebSockets;
using WebSockets.Common;
using WebSockets.Server;
using WebSockets.Server.Http;
using WebSockets.Server.WebSocket;
using Xunit;

namespace Security.Tests
{
    // the servers' services share static state (DocumentSigner's) with other tests: run alone
    [CollectionDefinition("PluginProtocol", DisableParallelization = true)]
    public class PluginProtocolCollection { }

    [Collection("PluginProtocol")]
    public class PluginProtocolTests : IDisposable
    {
        class NullLogger : IWebSocketLogger
        {
            public void Information(Type type, string format, params object[] args) { }
            public void Information(string source, string format, params object[] args) { }
            public void Warning(Type type, string format, params object[] args) { }
            public void Error(Type type, string format, params object[] args) { }
            public void Error(Type type, Exception exception) { }
        }

        // echoes text; "details" answers with what ConnectionDetails holds while the service runs
        class EchoService : WebSocketService
        {
            public EchoService(Stream stream, TcpClient client, string header, IWebSocketLogger logger) : base(stream, client, header, true, logger) { }

            protected override void OnTextFrame(string text)
            {
                Send(text != "details" ? text
                    : ConnectionDetails.domainConnect + "|" + ConnectionDetails.domainWithoutHttp + "|" + ConnectionDetails.UserAgentExists);
            }
        }

        // chooses as the programs' factories do
        class Factory : IServiceFactory
        {
            public string WebRoot;
            public IService CreateInstance(ConnectionDetails o)
            {
                if (o.ConnectionType == ConnectionType.Http)
                    return new HttpService(o.Stream, o.Path, WebRoot, new NullLogger());
                // A WebSocket request for any other path falls through to BadRequestService, as
                // the 400 case below expects.
                if (o.ConnectionType == ConnectionType.WebSocket && o.Path == "/ws")
                    return new EchoService(o.Stream, o.TcpClient, o.Header, new NullLogger());
                return new BadRequestService(o.Stream, o.Header, new NullLogger());
            }
        }

        /// <summary>
        /// Made once for all tests of the class, because running openssl is slow. CN=localhost
        /// matches the name Connect authenticates against. The PKCS#12 file uses the older
        /// SHA1/3DES algorithms so the runtime's loader can read it. The certificate is loaded from
        /// bytes, so the temporary folder can be deleted at once.
        /// </summary>
        static readonly Lazy<X509Certificate2> Certificate = new Lazy<X509Certificate2>(() =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "pptls-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            TestCerts.OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=localhost");
            TestCerts.OpenSsl(dir, "pkcs12 -export -in c.pem -inkey k.pem -out c.pfx -passout pass:pw -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            X509Certificate2 cert = new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "c.pfx")), "pw");
            Directory.Delete(dir, true);
            return cert;
        });

        readonly string dir = Path.Combine(Path.GetTempPath(), "ppweb-" + Guid.NewGuid().ToString("N"));
        readonly string webRoot;
        readonly int port = TestCerts.FreePort();
        readonly WebServer server;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server, free port
        /// and web root. Dispose stops the server before it removes the folder the server serves.
        /// </summary>
        public PluginProtocolTests()
        {
            webRoot = Path.Combine(dir, "www");
            Directory.CreateDirectory(webRoot);
            server = new WebServer(new Factory { WebRoot = webRoot }, new NullLogger());
            server.Listen(port, Certificate.Value);
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(dir, true);
        }

        SslStream Connect(string request)
        {
            TcpClient client = new TcpClient("127.0.0.1", port);
            // The callback accepts any server certificate, because the test certificate is
            // self-signed.
            SslStream ssl = new SslStream(client.GetStream(), false, (s, c, ch, e) => true);
            ssl.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
            byte[] bytes = Encoding.ASCII.GetBytes(request);
            ssl.Write(bytes, 0, bytes.Length);
            // If the server stalls, reads fail after 20 s instead of hanging the run.
            ssl.ReadTimeout = 20000;
            return ssl;
        }

        /// <summary>
        /// Reads one byte at a time so that nothing past the blank line is consumed. The WebSocket
        /// frames that follow the 101 answer stay in the stream.
        /// </summary>
        static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
                head.Append((char)stream.ReadByte());
            return head.ToString();
        }

        SslStream OpenWebSocket(string extraHeaders = "")
        {
            SslStream ssl = Connect("GET /ws HTTP/1.1\r\nHost: localhost\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n" + extraHeaders + "\r\n");
            string head = ReadHead(ssl);
            Assert.StartsWith("HTTP/1.1 101", head);
            Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", head); // RFC 6455's example
            return ssl;
        }

        /// <summary>
        /// Client frames must be masked, so bit 0x80 is set on the length byte. Lengths under 126
        /// fit in that byte. Lengths up to 65535 take 126 plus two bytes, and larger ones take 127
        /// plus eight, big-endian. For example, 200 gives FE 00 C8, and 102400 gives FF 00 00 00 00
        /// 00 01 90 00.
        /// </summary>
        static void WriteFrame(Stream s, int opCode, byte[] payload, bool final = true)
        {
            MemoryStream frame = new MemoryStream();
            frame.WriteByte((byte)((final ? 0x80 : 0) | opCode));
            if (payload.Length < 126) frame.WriteByte((byte)(0x80 | payload.Length));
            else if (payload.Length < 65536) { frame.WriteByte(0x80 | 126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
            else { frame.WriteByte(0x80 | 127); for (int i = 7; i >= 0; i--) frame.WriteByte((byte)((long)payload.Length >> (8 * i))); }
            // Each payload byte is XORed with mask[i % 4]. A fixed mask keeps the frames the same
            // on every run.
            byte[] mask = { 0x12, 0x34, 0x56, 0x78 };
            frame.Write(mask, 0, 4);
            for (int i = 0; i < payload.Length; i++) frame.WriteByte((byte)(payload[i] ^ mask[i % 4]));
            s.Write(frame.ToArray(), 0, (int)frame.Length);
        }

        static byte[] ReadExact(Stream s, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = s.Read(buffer, read, count - read);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Server frames arrive unmasked, so no mask is read here. Only the opcode (the low four
        /// bits of the first byte) and the payload are returned.
        /// </summary>
        static Tuple<int, byte[]> ReadFrame(Stream s)
        {
            byte[] head = ReadExact(s, 2);
            long length = head[1] & 0x7F;
            if (length == 126) { byte[] l = ReadExact(s, 2); length = (l[0] << 8) | l[1]; }
            else if (length == 127) { length = 0; foreach (byte b in ReadExact(s, 8)) length = (length << 8) | b; }
            return Tuple.Create(head[0] & 0x0F, ReadExact(s, (int)length));
        }

        static string Echo(Stream s, string text)
        {
            WriteFrame(s, 1, Encoding.UTF8.GetBytes(text));
            Tuple<int, byte[]> frame = ReadFrame(s);
            Assert.Equal(1, frame.Item1);
            return Encoding.UTF8.GetString(frame.Item2);
        }

        [Fact]
        public void WebSocketServiceExchangesFramesOverTls()
        {
            using (SslStream ws = OpenWebSocket())
            {
                Assert.Equal("xin chào", Echo(ws, "xin chào"));
                // 200 bytes and 100 KiB use the two-byte and eight-byte length forms.
                string medium = new string('m', 200), large = new string('L', 100 * 1024);
                Assert.Equal(medium, Echo(ws, medium));
                Assert.Equal(large, Echo(ws, large));

                // A control frame may come between the fragments of a message. The server must
                // answer the ping at once and still join the first frame with its two opcode-0
                // continuations.
                WriteFrame(ws, 1, Encoding.UTF8.GetBytes("frag"), false);
                WriteFrame(ws, 9, Encoding.UTF8.GetBytes("p1")); // a ping between the fragments
                Tuple<int, byte[]> pong = ReadFrame(ws);
                Assert.Equal(10, pong.Item1);
                Assert.Equal("p1", Encoding.UTF8.GetString(pong.Item2));
                WriteFrame(ws, 0, Encoding.UTF8.GetBytes("men"), false);
                WriteFrame(ws, 0, Encoding.UTF8.GetBytes("ted"));
                Assert.Equal("fragmented", Encoding.UTF8.GetString(ReadFrame(ws).Item2));

                // A close frame carrying a two-byte status code. The server must send the same
                // code back before it drops the connection.
                WriteFrame(ws, 8, new byte[] { 0x03, 0xE8 });
                Tuple<int, byte[]> close = ReadFrame(ws);
                Assert.Equal(8, close.Item1);
                Assert.Equal(new byte[] { 0x03, 0xE8 }, close.Item2);
                Assert.Equal(0, ws.Read(new byte[1], 0, 1)); // the server closed the connection
            }
        }

        [Fact]
        public void ConnectionDetailsHoldTheRequestsOriginAndUserAgent()
        {
            // Origin yields both the full value and the host without its scheme. Without Origin
            // and User-Agent, both strings are empty and the flag is False.
            using (SslStream ws = OpenWebSocket("Origin: https://ky-so.example.vn\r\nUser-Agent: TestBrowser/1.0\r\n"))
                Assert.Equal("https://ky-so.example.vn|ky-so.example.vn|True", Echo(ws, "details"));
            using (SslStream ws = OpenWebSocket())
                Assert.Equal("||False", Echo(ws, "details"));
            // two connections open at once: each sees its own Origin
            using (SslStream a = OpenWebSocket("Origin: https://a.example.vn\r\n"))
            using (SslStream b = OpenWebSocket("Origin: https://b.example.vn\r\n"))
            {
                Assert.Equal("https://a.example.vn|a.example.vn|False", Echo(a, "details"));
                Assert.Equal("https://b.example.vn|b.example.vn|False", Echo(b, "details"));
            }
        }

        [Fact]
        public void HttpServesFilesUnderTheWebRootAndRefusesTheRest()
        {
            File.WriteAllText(Path.Combine(webRoot, "index.html"), "<p>trang chủ</p>");
            // This file sits one level above the web root. The "/../outside.txt" request below
            // must still get 404 even though the file exists.
            File.WriteAllText(Path.Combine(dir, "outside.txt"), "secret");

            using (SslStream ssl = Connect("GET /index.html HTTP/1.1\r\nHost: localhost\r\n\r\n"))
            {
                // ReadToEnd returns only because the server closes the connection after the
                // response.
                string response = new StreamReader(ssl).ReadToEnd();
                Assert.StartsWith("HTTP/1.1 200 OK", response);
                Assert.Contains("Content-Type: text/html", response);
                Assert.EndsWith("<p>trang chủ</p>", response);
            }
            foreach (string path in new[] { "/missing.html", "/../outside.txt" })
                using (SslStream ssl = Connect("GET " + path + " HTTP/1.1\r\nHost: localhost\r\n\r\n"))
                    Assert.StartsWith("HTTP/1.1 404", new StreamReader(ssl).ReadToEnd());
            // neither service takes these: another method, a WebSocket on another path, a WebSocket without its key
            foreach (string request in new[] { "POST /index.html HTTP/1.1\r\n\r\n", "GET /other HTTP/1.1\r\nUpgrade: websocket\r\n\r\n", "GET /ws HTTP/1.1\r\nUpgrade: websocket\r\n\r\n" })
                using (SslStream ssl = Connect(request))
                    Assert.StartsWith("HTTP/1.1 400", new StreamReader(ssl).ReadToEnd());
        }

        [Fact]
        public void ListenOnAPortInUseThrows()
        {
            // The class's own server still holds this port, so the second Listen must fail.
            using (WebServer second = new WebServer(new Factory(), new NullLogger()))
                Assert.ThrowsAny<SocketException>(() => second.Listen(port, Certificate.Value));
        }

        [Fact]
        public void LoadSoftInfoReadsTheShippedSettingsAndKillProcessEndsProcesses()
        {
            SoftwareInfo info = AppConfig.LoadSoftInfo();
            Assert.Equal("NORVOVAN-CA Plugin", info.AppName);
            Assert.Equal("NORVOVAN-CA Plugin", info.BranchName);
            Assert.Equal("NORVOVAN-CA Plugin Updater", info.UpdateAppName);
            Assert.Equal("NORVOVAN-CA Plugin Agent", info.PluginAgent);

            // HasExited is checked right after the call, so KillProcess must return only once the
            // process has ended.
            Process sleep = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            AppConfig.KillProcess(new[] { sleep });
            Assert.True(sleep.HasExited);
        }
    }
}
