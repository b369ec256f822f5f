/*
 * Chooses the service for each accepted connection: HTTP requests go to HttpService with the
 * configured path, WebSocket upgrades go to WebSocketHandler only when the request path equals one
 * looked-up string, and every other case falls through to BadRequestService.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO.Compression;
using System.Reflection;
using WebSockets.Server;
using WebSockets.Common;
using System.IO;
using WebSockets.Server.Http;
using WebSocketHandlers;

namespace ServiceFactories
{
    class ServiceFactory : IServiceFactory
    {
        private readonly IWebSocketLogger _logger;
        /// <summary>
        /// Handed unchanged to every HttpService this factory creates.
        /// </summary>
        private readonly String pathToAppCA;
        private string GetCurrentFolder()
        {
            // Takes the directory part of the assembly's code base and removes a looked-up
            // substring from it.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(StringLookup.Get(45218), string.Empty);
        }
        public ServiceFactory(String _pathToAppCA, IWebSocketLogger logger)
        {
            pathToAppCA = _pathToAppCA;
            _logger = logger;
        }

        public IService CreateInstance(ConnectionDetails connection)
        {
            switch (connection.ConnectionType)
            {
                case ConnectionType.Http:
                    return new HttpService(connection.Stream, connection.Path, pathToAppCA, _logger);
                case ConnectionType.WebSocket:
                    if (connection.Path == StringLookup.Get(45234))
                        return new WebSocketHandler(connection.Stream, connection.TcpClient, connection.Header, _logger);
                    // A WebSocket upgrade on any other path falls out of the switch and gets the
                    // bad-request service.
                    break;
            }
            return new BadRequestService(connection.Stream, connection.Header, _logger);
        }
    }
}
