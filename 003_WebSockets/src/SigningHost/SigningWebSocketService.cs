using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSockets.Common;
using WebSockets.Server;
using WebSockets.Server.WebSocket;
using WebSocketsCmd.Server;
using PrivoRio.Signatures;
using PrivoRio.Common;

namespace SigningHost
{
	/// <summary>
	/// One instance per WebSocket connection. Each text frame is a JSON request with "functionID",
	/// "args" and "funcCallback", and every reply is the result, then "*", then the callback name.
	/// </summary>
	internal class SigningWebSocketService : WebSocketService
	{
		public SigningWebSocketService(Stream stream, TcpClient tcpClient, string header, IWebSocketLogger logger) : base(stream, tcpClient, header, true, logger)
		{
			this.functionKey = StringResources.StringResources.GetTrans(66352);
			this.callbackKey = StringResources.StringResources.GetTrans(66376);
			this.parametersKey = StringResources.StringResources.GetTrans(66404);
			this.logger = logger;
		}

		protected override void OnTextFrame(string text)
		{
			// This default is the callback used in replies when the request cannot be read far
			// enough to supply its own.
			string callback = StringResources.StringResources.GetTrans(66416);
			try
			{
				JObject request = null;
				int function = -1;
				JArray parameters = null;
				string result = "";
				DocumentSigner signer;
				string domain;
				List<string> ignoreList;
				try
				{
					// The "ping" heartbeat is answered with "pong" before any JSON parsing.
					if (text.Equals(StringResources.StringResources.GetTrans(66444)))
					{
						Send(StringResources.StringResources.GetTrans(66456));
						return;
					}
					request = new WebSocketsCmd.Server.JsonConverter().ConvertStringToObject<JObject>(text);
					if (request == null)
					{
						logger.Error(GetType(), StringResources.StringResources.GetTrans(66468), new object[0]);
						result = DocumentSigner.CreateJsonResult(-1, "", StringResources.StringResources.GetTrans(66468));
						Send(result + StringResources.StringResources.GetTrans(65722) + callback);
						return;
					}
					// A missing key makes the Value call throw, and the catch below turns that
					// into the parse-error reply. The callback is read last, so any failure here
					// keeps "getLastError".
					function = request[functionKey].Value<int>();
					parameters = request[parametersKey].Value<JArray>();
					callback = request[callbackKey].Value<string>();
				}
				catch (Exception ex)
				{
					logger.Error(GetType(), ex);
					result = DocumentSigner.CreateJsonResult(-1, "", StringResources.StringResources.GetTrans(66468));
					Send(result + StringResources.StringResources.GetTrans(65722) + callback);
					return;
				}
				signer = new DocumentSigner(logger);
				domain = ConnectionDetails.domainConnect;
				// Requests pass when the license is checked and the connection's domain is
				// licensed or is "*". Otherwise only an "app" entry, or functions 6
				// (SetLicenseKey), 7, 11 and 13, get through, so an unlicensed page can still set
				// a key.
				if (!DocumentSigner.IsLicenseChecked || domain == null || (!DocumentSigner.DomainLicensChecked.Contains(domain) && !domain.Equals(StringResources.StringResources.GetTrans(65722))))
				{
					if (!DocumentSigner.DomainLicensChecked.Contains(StringResources.StringResources.GetTrans(66104)) && !function.Equals(7) && !function.Equals(6) && !function.Equals(11) && !function.Equals(13))
					{
						result = DocumentSigner.CreateJsonResult(-1, "", StringResources.StringResources.GetTrans(66508) + domain);
						logger.Information(GetType(), StringResources.StringResources.GetTrans(66508) + domain, new object[0]);
						Send(result + StringResources.StringResources.GetTrans(65722) + callback);
						return;
					}
				}
				new CertificateHandle();
				logger.Information(GetType(), function.ToString(), new object[0]);
				ignoreList = null;
				// These numbers are the wire protocol shared with the calling pages. An unlisted
				// number leaves result as "", so the reply is just "*" and the callback.
				switch (function)
				{
				case 0:
					result = signer.GetCertInfo(parameters);
					break;
				case 1:
					result = signer.SignXML(parameters);
					break;
				case 2:
					result = signer.SignPDF(parameters);
					break;
				case 3:
					result = signer.SignOffice(parameters);
					break;
				case 4:
					result = signer.SignCMS(parameters);
					break;
				case 9:
					result = signer.SignHash(parameters);
					break;
				case 8:
					result = signer.SinArrData(parameters);
					break;
				case 10:
					result = signer.SinArrDataAdvanced(parameters);
					break;
				case 12:
					result = signer.SignPDFMutilplePages(parameters);
					break;
				case 5:
					result = signer.ChooseFile();
					break;
				case 6:
					result = signer.SetLicenseKey(parameters);
					break;
				case 7:
					// Function 7 always answers "1".
					result = StringResources.StringResources.GetTrans(42494);
					break;
				case 13:
					result = signer.SignMessage(parameters);
					if (result == null)
					{
						result = StringResources.StringResources.GetTrans(42494);
					}
					// A null result from SignMessage becomes "1", and the reply then reads e.g.
					// "SignalReturn:1".
					result = StringResources.StringResources.GetTrans(66554) + result;
					break;
				case 11:
					logger.Information(GetType(), StringResources.StringResources.GetTrans(66584) + WebSocketsCmd.Program.VERSION, new object[0]);
					result = WebSocketsCmd.Program.VERSION;
					break;
				case 14:
					result = signer.ValidateCertificate(parameters).ToString();
					break;
				case 15:
					result = signer.ValidateCertificateBase64(parameters).ToString();
					break;
				case 16:
					result = signer.CheckValidTime(parameters).ToString();
					break;
				case 17:
					result = signer.CheckValidTimeBase64(parameters).ToString();
					break;
				case 18:
					result = signer.CheckOCSP(parameters).ToString();
					break;
				case 19:
					result = signer.CheckOCSPBase64(parameters).ToString();
					break;
				case 21:
					result = signer.CheckCRL(parameters).ToString();
					break;
				case 22:
					result = signer.CheckCRLBase64(parameters).ToString();
					break;
				case 20:
					result = signer.ShowCertificateViewer(parameters).ToString();
					break;
				case 23:
					result = signer.SetLanguage(parameters);
					break;
				case 29:
					ignoreList = DocumentSigner.JArrayToArray(parameters);
					// The first argument is itself a JSON array string. Empty args clear the
					// ignore list.
					DocumentSigner.IgnoreListFiles = (ignoreList.Count > 0) ? JsonConvert.DeserializeObject<List<string>>(ignoreList[0]) : null;
					result = StringResources.StringResources.GetTrans(42494);
					break;
				case 34:
					result = signer.CheckToken().ToString();
					break;
				case 35:
					result = signer.SetGetCertFromUsbToken(parameters);
					break;
				case 36:
					result = signer.SetGetCertByPkcs11(parameters);
					break;
				case 37:
					result = signer.SetShowCertListDialog(parameters);
					break;
				case 39:
					result = Utils.GetComputerInfo();
					break;
				}
				// A handler that returns null sends no reply at all, so the page's callback never
				// fires.
				if (result != null)
				{
					try
					{
						Send(result + StringResources.StringResources.GetTrans(65722) + callback);
						logger.Information(GetType(), StringResources.StringResources.GetTrans(66620), new object[0]);
						GC.Collect();
					}
					catch (Exception ex)
					{
						logger.Error(GetType(), ex);
					}
					result = null;
					new WebSocketsCmd.Server.JsonConverter().ConvertObjectToJsonString(null);
				}
			}
			catch (Exception ex)
			{
				// Any other failure is reported by exception type name only, with whichever
				// callback had been read by then.
				logger.Error(GetType(), ex);
				Send(DocumentSigner.CreateJsonResult(-1, "", ex.GetType().Name) + StringResources.StringResources.GetTrans(65722) + callback);
			}
		}

		private readonly IWebSocketLogger logger;

		private readonly string functionKey;

		private readonly string callbackKey;

		private readonly string parametersKey;
	}
}
