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

		public SigningServiceFactory(string o, IWebSocketLogger ae)
		{
			this.webRoot = o;
			this.logger = ae;
		}

		public IService CreateInstance(ConnectionDetails o)
		{
			ConnectionType connectionType = o.ConnectionType;
			if (connectionType != ConnectionType.Http)
			{
				if (connectionType == ConnectionType.WebSocket && o.Path == StringResources.StringResources.GetTrans(66648))
				{
					return new SigningWebSocketService(o.Stream, o.TcpClient, o.Header, this.logger);
				}
			}
			else
			{
				return new HttpService(o.Stream, o.Path, this.webRoot, this.logger);
			}
			return new BadRequestService(o.Stream, o.Header, this.logger);
		}

		private readonly IWebSocketLogger logger;

		private readonly string webRoot;
	}
}
