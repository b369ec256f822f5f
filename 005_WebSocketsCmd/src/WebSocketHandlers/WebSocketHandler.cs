/*
 * Handles each text message from the client as a JSON request. One fixed request string gets a
 * fixed reply; anything else is parsed for an integer type and a data array, checked against the
 * license and domain state, then dispatched by type to a DocumentSigner method or a constant
 * reply. The result string is sent back on the same connection, and every failure path sends an
 * error result built by CreateJsonResult with code -1.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using Newtonsoft.Json.Linq;
using WebSockets.Server;
using WebSockets.Server.WebSocket;
using WebSockets.Common;
using WebSocketsCmd;
using WebSocketsCmd.Server;

namespace WebSocketHandlers
{
    internal class WebSocketHandler : WebSocketService
    {
        private readonly IWebSocketLogger _logger;
        /// <summary>
        /// Names of the JSON properties holding the request type and the data array.
        /// </summary>
        private readonly string TYPE_IS_PARAM = StringLookup.Get(45024);
        private readonly string DATA_IS_PARAM = StringLookup.Get(45048);
        public WebSocketHandler(Stream stream, TcpClient tcpClient, string header, IWebSocketLogger logger)
            : base(stream, tcpClient, header, true, logger)
        {
            _logger = logger;
        }

        protected override void OnTextFrame(string text)
        {
            try
            {
                JObject jsonParamsResult = null;
                int type = -1;
                JArray paramsJAry = null;
                string result = "";
                try
                {
                    // Answered before any JSON parsing.
                    if (text.Equals(StringLookup.Get(45060)))
                    {
                        Send(StringLookup.Get(45072));
                        return;
                    }
                    jsonParamsResult = new JsonConverter().ConvertStringToObject<JObject>(text);
                    // A text that does not convert to a JSON object gets the parse-error result.
                    if (jsonParamsResult == null)
                    {
                        _logger.Error(GetType(), StringLookup.Get(45084));
                        result = DocumentSigner.CreateJsonResult(-1, "", StringLookup.Get(45084));
                        Send(result);
                        return;
                    }
                    // A missing property or one of the wrong type throws here and is answered by
                    // the catch below with the same error result.
                    type = jsonParamsResult[TYPE_IS_PARAM].Value<int>();
                    paramsJAry = jsonParamsResult[DATA_IS_PARAM].Value<JArray>();
                }
                catch (Exception e)
                {
                    _logger.Error(GetType(), e);
                    result = DocumentSigner.CreateJsonResult(-1, "", StringLookup.Get(45084));
                    Send(result);
                    return;
                }

                DocumentSigner docSigner = new DocumentSigner(_logger);
                // Read from a static field, so it holds whatever value was last stored there.
                string DOMAIN = ConnectionDetails.domainConnect;

                // The request passes when the license is checked, a domain is set, and that domain
                // is in the checked set or equals one looked-up value. Otherwise types 1, 2 and 4
                // still pass, so a license key can be installed and the version read, and every
                // type passes when the checked set holds one other looked-up entry; for example,
                // type 0 from an unlisted domain is rejected with a message ending in the domain.
                if (!DocumentSigner.IsLicenseChecked || DOMAIN == null || (!DocumentSigner.DomainLicensChecked.Contains(DOMAIN) && !DOMAIN.Equals(StringLookup.Get(44394)) ))
                {
                    if (!DocumentSigner.DomainLicensChecked.Contains(StringLookup.Get(44776)) && !type.Equals(2) && !type.Equals(1) && !type.Equals(4))
                    {
                        result = DocumentSigner.CreateJsonResult(-1, "", StringLookup.Get(45124) + DOMAIN);
                        _logger.Information(GetType(), StringLookup.Get(45124) + DOMAIN);
                        Send(result);
                        return;
                    }
                }

                PrivoRio.Signatures.CertificateHandle certHandle = new PrivoRio.Signatures.CertificateHandle();

                _logger.Information(GetType(), type.ToString());
                // Types outside 0 to 6 leave result as the empty string, which is still sent
                // because only null skips the send.
                switch (type)
                {
                    case 0: 
                        result = docSigner.GetCertInfo(paramsJAry);
                        break;
                    case 3:
                        result = docSigner.SinArrDataAdvanced(paramsJAry);
                        break;
                    case 1:
                        result = docSigner.SetLicenseKey(paramsJAry);
                        break;
                    case 2:
                        result = StringLookup.Get(42430);
                        break;
                    case 4:
                        _logger.Information(GetType(), StringLookup.Get(45170) + Program.VERSION);
                        result = Program.VERSION;
                        break;
                    case 5:
                        // Types 5 and 6 return non-string values that are sent as their ToString
                        // text.
                        result = docSigner.CheckValidTimeBase64(paramsJAry).ToString();
                        break;
                    case 6:
                        result = docSigner.CheckToken().ToString();
                        break;
                }
                if (result != null)
                {
                    try
                    {
                        Send(result);
                        _logger.Information(GetType(), StringLookup.Get(45206));
                        System.GC.Collect();
                    }
                    catch (Exception ex)
                    {
                        // A failed send is only logged; no retry is made.
                        _logger.Error(GetType(), ex);
                    }
                    result = null;
                    new JsonConverter().ConvertObjectToJsonString(null);
                }
            }
            catch (Exception e)
            {
                _logger.Error(GetType(), e);
                // The outer catch reports only the exception's type name to the client.
                Send(DocumentSigner.CreateJsonResult(-1, "", e.GetType().Name));
            }
        }
    }
}
