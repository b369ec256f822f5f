using System;
using System.IO;
using System.Text;
using WebSockets.Common;

namespace WebSockets.Server.Http
{
    public class HttpService : IService
    {
        private readonly Stream _stream;
        private readonly string _path;
        private readonly string _webRoot;
        private readonly IWebSocketLogger _logger;

        public HttpService(Stream stream, string path, string webRoot, IWebSocketLogger logger)
        {
            _stream = stream;
            _path = path;
            _webRoot = webRoot;
            _logger = logger;
        }

        /// <summary>
        /// The query string is dropped and the path unescaped, so /a%20b.html?x=1 looks for "a
        /// b.html". GetFullPath collapses .. segments, so a path climbing out of the root fails the
        /// check below.
        /// </summary>
        public void Respond()
        {
            string relative = Uri.UnescapeDataString(_path.Split('?')[0]).TrimStart('/', '\\');
            string root = Path.GetFullPath(_webRoot);
            // Appending the separator to root keeps a sibling folder whose name starts with the
            // root's name from passing the prefix check.
            string file = Path.GetFullPath(Path.Combine(root, relative));
            // only a file under the web root is served
            if (!file.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                _logger.Warning(GetType(), "File not found: {0}", file);
                WriteResponse("404 Not Found", "text/plain", Encoding.UTF8.GetBytes("404 Not Found"));
                return;
            }
            _logger.Information(GetType(), "Serving file: {0}", file);
            WriteResponse("200 OK", GetContentType(Path.GetExtension(file)), File.ReadAllBytes(file));
        }

        /// <summary>
        /// Content-Length is the byte count of body; Connection: close tells the client no further
        /// request follows on this connection.
        /// </summary>
        private void WriteResponse(string status, string contentType, byte[] body)
        {
            string head = "HTTP/1.1 " + status + "\r\n"
                + "Content-Type: " + contentType + "\r\n"
                + "Content-Length: " + body.Length + "\r\n"
                + "Connection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            _stream.Write(headBytes, 0, headBytes.Length);
            _stream.Write(body, 0, body.Length);
            _stream.Flush();
        }

        /// <summary>
        /// Extension match ignores case; unknown or empty extensions get application/octet-stream.
        /// </summary>
        private static string GetContentType(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case ".htm":
                case ".html": return "text/html";
                case ".js": return "application/javascript";
                case ".css": return "text/css";
                case ".json": return "application/json";
                case ".txt": return "text/plain";
                case ".xml": return "text/xml";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".ico": return "image/x-icon";
                case ".pdf": return "application/pdf";
                default: return "application/octet-stream";
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Answers 400 with an empty body, whatever the request held.
    /// </summary>
    public class BadRequestService : IService
    {
        private readonly Stream _stream;
        private readonly string _header;
        private readonly IWebSocketLogger _logger;

        public BadRequestService(Stream stream, string header, IWebSocketLogger logger)
        {
            _stream = stream;
            _header = header;
            _logger = logger;
        }

        public void Respond()
        {
            _logger.Warning(GetType(), "Bad request: {0}", _header);
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            _stream.Write(response, 0, response.Length);
            _stream.Flush();
        }

        public void Dispose()
        {
        }
    }
}
