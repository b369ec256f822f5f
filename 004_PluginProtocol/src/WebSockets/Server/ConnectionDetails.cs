using System;
using System.IO;
using System.Net.Sockets;

namespace WebSockets.Server
{
    /// <summary>
    /// Unknown is used when the request has no GET line.
    /// </summary>
    public enum ConnectionType
    {
        Unknown,
        Http,
        WebSocket
    }

    public interface IService : IDisposable
    {
        void Respond();
    }

    public interface IServiceFactory
    {
        IService CreateInstance(ConnectionDetails connectionDetails);
    }

    /// <summary>
    /// Per-connection data handed to IServiceFactory.CreateInstance. Stream is the TLS stream
    /// already authenticated, and Path is empty for Unknown connections.
    /// </summary>
    public class ConnectionDetails
    {
        // set by the WebServer from each request it reads: the Origin header, the Origin without its scheme,
        // and whether a User-Agent header was sent; one value per thread, as each connection is handled on its own
        [ThreadStatic] public static string domainConnect;
        [ThreadStatic] public static string domainWithoutHttp;
        [ThreadStatic] public static bool UserAgentExists;

        public Stream Stream { get; private set; }
        public TcpClient TcpClient { get; private set; }
        public ConnectionType ConnectionType { get; private set; }
        public string Path { get; private set; }
        public string Header { get; private set; }

        public ConnectionDetails(Stream stream, TcpClient tcpClient, string path, ConnectionType connectionType, string header)
        {
            Stream = stream;
            TcpClient = tcpClient;
            Path = path;
            ConnectionType = connectionType;
            Header = header;
        }
    }
}
