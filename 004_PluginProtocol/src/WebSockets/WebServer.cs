using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WebSockets.Common;
using WebSockets.Server;

namespace WebSockets
{
    public class WebServer : IDisposable
    {
        private readonly IServiceFactory _serviceFactory;
        private readonly IWebSocketLogger _logger;
        private TcpListener _listener;
        private X509Certificate2 _sslCertificate;
        private volatile bool _isDisposed;

        public WebServer(IServiceFactory serviceFactory, IWebSocketLogger logger)
        {
            _serviceFactory = serviceFactory;
            _logger = logger;
        }

        // throws (SocketException) when the port is already taken
        public void Listen(int port, X509Certificate2 sslCertificate)
        {
            _sslCertificate = sslCertificate;
            // Bound to loopback, so only connections from this machine reach it.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _logger.Information(GetType(), "Server started listening on port {0}", port);
            // Background thread, so it does not keep the process alive.
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Each client gets its own background thread. A failing Accept ends the loop, and is
        /// logged unless Dispose caused it.
        /// </summary>
        private void AcceptLoop()
        {
            while (!_isDisposed)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    if (!_isDisposed)
                        _logger.Error(GetType(), ex);
                    return;
                }
                new Thread(() => HandleConnection(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Any exception, including failed TLS negotiation, is logged, and the using blocks dispose
        /// the stream and client.
        /// </summary>
        private void HandleConnection(TcpClient client)
        {
            try
            {
                using (client)
                using (SslStream stream = new SslStream(client.GetStream(), false))
                {
                    // TLS is negotiated before any HTTP is read; clients are not asked for a
                    // certificate, and TLS 1.0 to 1.2 are accepted.
                    stream.AuthenticateAsServer(_sslCertificate, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                    ConnectionDetails details = GetConnectionDetails(stream, client);
                    using (IService service = _serviceFactory.CreateInstance(details))
                    {
                        service.Respond();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(GetType(), ex);
            }
        }

        /// <summary>
        /// Reads until the blank line ending the header, a closed stream or 16 KB; in the last two
        /// cases whatever arrived is returned. Bytes past the blank line stay in the returned text,
        /// not on the stream.
        /// </summary>
        private static string ReadHttpHeader(Stream stream)
        {
            byte[] buffer = new byte[16384];
            int length = 0;
            while (length < buffer.Length)
            {
                int read = stream.Read(buffer, length, buffer.Length - length);
                if (read == 0)
                    break;
                length += read;
                string text = Encoding.UTF8.GetString(buffer, 0, length);
                if (text.Contains("\r\n\r\n"))
                    return text;
            }
            return Encoding.UTF8.GetString(buffer, 0, length);
        }

        private static ConnectionDetails GetConnectionDetails(Stream stream, TcpClient client)
        {
            string header = ReadHttpHeader(stream);

            // The thread-static values are set on the connection's thread before the service is
            // created, so the service reads them on the same thread.
            Match origin = Regex.Match(header, @"^Origin:\s*(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            ConnectionDetails.domainConnect = origin.Success ? origin.Groups[1].Value : null;
            ConnectionDetails.domainWithoutHttp = origin.Success ? Regex.Replace(origin.Groups[1].Value, "^[a-zA-Z]+://", "") : null;
            ConnectionDetails.UserAgentExists = Regex.IsMatch(header, @"^User-Agent:", RegexOptions.IgnoreCase | RegexOptions.Multiline);

            // Needs a GET request line with HTTP/1.0 or 1.1; anything else becomes Unknown with an
            // empty path.
            Match get = Regex.Match(header, @"^GET (\S+) HTTP/1\.[01]", RegexOptions.Multiline);
            if (!get.Success)
                return new ConnectionDetails(stream, client, string.Empty, ConnectionType.Unknown, header);
            string path = get.Groups[1].Value;
            // Any request with an Upgrade: websocket header counts as a WebSocket request; the
            // rest are plain HTTP.
            if (Regex.IsMatch(header, @"^Upgrade:\s*websocket", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                return new ConnectionDetails(stream, client, path, ConnectionType.WebSocket, header);
            return new ConnectionDetails(stream, client, path, ConnectionType.Http, header);
        }

        /// <summary>
        /// A second call returns at once. Stopping the listener makes the pending Accept throw,
        /// which ends AcceptLoop without logging.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
            if (_listener != null)
                _listener.Stop();
            _logger.Information(GetType(), "Web server disposed");
        }
    }
}
