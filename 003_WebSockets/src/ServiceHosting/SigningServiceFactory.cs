using System;
using System.Reflection;
using System.IO;
using WebSockets.Common;
using WebSockets.Server;
using WebSockets.Server.Http;
using WebSockets.Server.WebSocket;
using SigningHost;

namespace ServiceHosting
{
	internal class SigningServiceFactory : IServiceFactory
	{
		private string GetAssemblyDirectory()
		{
			return Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(StringResources.StringResources.GetTrans(66632), string.Empty);
		}

		public SigningServiceFactory(string webRoot, IWebSocketLogger logger)
		{
			this.webRoot = webRoot;
			this.logger = logger;
		}

		/// <summary>
		/// Plain HTTP is served from webRoot. A WebSocket is accepted only on path "/", and any
		/// other WebSocket path or connection type gets BadRequestService.
		/// </summary>
		public IService CreateInstance(ConnectionDetails connection)
		{
			ConnectionType connectionType = connection.ConnectionType;
			if (connectionType != ConnectionType.Http)
			{
				if (connectionType == ConnectionType.WebSocket && connection.Path == StringResources.StringResources.GetTrans(66648))
				{
					return new SigningWebSocketService(connection.Stream, connection.TcpClient, connection.Header, this.logger);
				}
			}
			else
			{
				return new HttpService(connection.Stream, connection.Path, this.webRoot, this.logger);
			}
			return new BadRequestService(connection.Stream, connection.Header, this.logger);
		}

		private readonly IWebSocketLogger logger;

		private readonly string webRoot;
	}
}
