/*
 * Exposes document-signing and certificate-checking operations as handlers that each take a JArray
 * of string arguments. A handler flattens the array with JArrayToArray, gets a certificate through
 * CertificateHandle, and passes base64-decoded bytes to a Pdf, Xml, Cms or Office object. That
 * object's Sign call returns an integer status plus output bytes. CreateResult turns each status
 * into a JSON envelope with a fixed error token and base64 content, and the batch handlers collect
 * one envelope per input item into a JSON list. Static properties hold process-wide settings: the
 * Set* handlers write them and later signing and certificate calls read them, so the order of
 * client calls changes the outcome.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PrivoRio.Common;
using PrivoRio.Signatures;
using PrivoRio.Token;
using WebSockets.Common;
using WebSockets.Server;

namespace WebSocketsCmd.Server
{

	public class DocumentSigner
	{

		/// <summary>
		/// Fixed JSON status that SignMessage returns when it rejects a request.
		/// </summary>
		private readonly string LICENSE_OVER_LIMIT;

		/// <summary>
		/// Passed as the first argument to Utils.SignMessage, together with the client input.
		/// </summary>
		private readonly string LICENSE_WARNING_MESSAGE;

		/// <summary>
		/// Both constructors set this to the same literal, and it is only passed on to
		/// Utils.SignMessage.
		/// </summary>
		private readonly string LICENSE_SERVER_PUBLIC_KEY;

		/// <summary>
		/// Only the one-argument constructor sets this; the parameterless constructor leaves it
		/// null, and the handlers shown log through Utils.LOG instead.
		/// </summary>
		private readonly IWebSocketLogger logger;

		/// <summary>
		/// check license
		/// </summary>
		public static bool IsLicenseChecked { get; private set; } = false;

		/// <summary>
		/// Static, so a value set by SetGetCertFromUsbToken on any instance applies to every later
		/// certificate lookup in SinArrDataAdvanced.
		/// </summary>
		public static bool GetCertOnlyFromToken { get; set; } = false;

		/// <summary>
		/// Passed to CertificateHandle lookups in SinArrDataAdvanced and GetCertInfo; SetLanguage
		/// replaces it with any string the client sends.
		/// </summary>
		public static string LANGUAGE { get; set; } = "en";

		/// <summary>
		/// get from usb token
		/// </summary>
		public static bool GetCertByPkcs11 { get; set; } = false;

		/// <summary>
		/// show list cert
		/// </summary>
		public static bool ShowCertListDialog { get; set; } = false;

		/// <summary>
		/// SetLicenseKey adds a domain only after a license key is accepted, and checks Contains
		/// first, so each domain appears once.
		/// </summary>
		public static List<string> DomainLicensChecked { get; private set; } = new List<string>();

		public static List<string> IgnoreListFiles { get; set; } = null;


		/// <summary>
		/// Builds the envelope by string formatting, with the values inserted as given, so callers
		/// pass text that fits inside JSON quotes; for example (1, "", "ok") gives
		/// {"data":[{"code": "1", "content": "", "message": "ok"}]}, with the code quoted as a
		/// string.
		/// </summary>
		public static string CreateJsonResult(int code, string baseData, string errDesc)
		{
			// The doubled braces are string.Format escapes for literal { and }.
			string cont = string.Format("{{\"code\": \"{0}\", \"content\": \"{1}\", \"message\": \"{2}\"}}", code, baseData, errDesc);
			string json = "{\"data\":[" + cont + "]}";
			return json;
		}

		/// <summary>
		/// Same envelope as the three-argument overload, with an added "type" field between content
		/// and message.
		/// </summary>
		public static string CreateJsonResult(int code, string baseData, string type, string errDesc)
		{
			string cont = string.Format("{{\"code\": \"{0}\", \"content\": \"{1}\", \"type\": \"{2}\", \"message\": \"{3}\"}}", new object[] { code, baseData, type, errDesc });
			string json = "{\"data\":[" + cont + "]}";
			return json;
		}

		/// <summary>
		/// Unlike the other two overloads, this one builds a DataResponse and serializes it with
		/// JsonConverter, so this overload's output shape follows that class rather than a format
		/// string.
		/// </summary>
		public static string CreateJsonResult(int code, string baseData, string type, string errDesc, string serial)
		{
			DataResponse dataRes = new DataResponse(code, baseData, type, errDesc, serial);
			JsonConverter converter = new JsonConverter();
			string json = converter.ConvertObjectToJsonString<DataResponse>(dataRes);
			dataRes = null;
			return json;
		}

		/// <summary>
		/// Shorthand that leaves both type and serial null.
		/// </summary>
		private string CreateResult(int returnCode, byte[] data)
		{
			return CreateResult(returnCode, data, null);
		}

		private string CreateResult(int returnCode, byte[] data, string type)
		{
			return CreateResult(returnCode, data, type, null);
		}

		/// <summary>
		/// Maps a signing status to a response; only status 0 carries content, as the base64 of
		/// data, so data must be non-null in that case because Convert.ToBase64String throws on
		/// null. Every other status gets empty content and a fixed token; for example, 2 gives
		/// message "BAD_PASSWORD".
		/// </summary>
		private string CreateResult(int returnCode, byte[] data, string type, string serial)
		{
			string strResponse = "";

			switch (returnCode)
			{
				case 0:
					strResponse = CreateJsonResult(returnCode, System.Convert.ToBase64String(data), type, "", serial);
					break;

				case 2:
					strResponse = CreateJsonResult(returnCode, "", type, "BAD_PASSWORD", serial);
					break;

				case 1:
					strResponse = CreateJsonResult(returnCode, "", type, "INVALID_SLOT", serial);
					break;

				case 4:
					strResponse = CreateJsonResult(returnCode, "", type, "INVALID_DATA", serial);
					break;

				case 3:
					strResponse = CreateJsonResult(returnCode, "", type, "MORE_THAN_ONE_CERT", serial);
					break;

				case 5:
					strResponse = CreateJsonResult(returnCode, "", type, "EXCEPTION", serial);
					break;

				case 6:
					strResponse = CreateJsonResult(returnCode, "", type, "SIGN_ERROR", serial);
					break;

				case 7:
					strResponse = CreateJsonResult(returnCode, "", type, "ERR_ALREADY_SIGNED", serial);
					break;

				case 9:
					strResponse = CreateJsonResult(returnCode, "", type, "ERR_CANT_GET_CERT_FILE", serial);
					break;

				case 8:
					strResponse = CreateJsonResult(returnCode, "", type, "ERR_FILE_NOT_FOUND", serial);
					break;

				case 10:
					strResponse = CreateJsonResult(returnCode, "", type, "ERR_WRITE_FILE", serial);
					break;

				case 11:
					strResponse = CreateJsonResult(returnCode, "", type, "ERR_READ_FILE", serial);
					break;

				case 13:
					strResponse = CreateJsonResult(returnCode, "", type, "ERR_PDF_EMPTY_ACROFORM", serial);
					break;

				// Any status without its own case, such as 12 or -1, is reported as ERR_ANOTHER
				// with the original number kept in "code".
				default:
					strResponse = CreateJsonResult(returnCode, "", type, "ERR_ANOTHER", serial);
					break;
			}

			return strResponse;
		}

		/// <summary>
		/// Casts each child token to string; a JSON null child becomes a null entry, which is why
		/// callers test args[1] != null, while an object or array child cannot be cast and throws.
		/// </summary>
		public static List<string> JArrayToArray(JArray jArr)
		{
			List<string> theList = new List<string>();
			foreach (JToken obj in jArr.Children())
			{
				string val = (string)obj;
				theList.Add(val);
			}
			return theList;
		}

		/// <summary>
		/// Unlike the parameterless constructor, this one leaves the static IsLicenseChecked flag
		/// as it is.
		/// </summary>
		public DocumentSigner(IWebSocketLogger logger)
		{
			LICENSE_OVER_LIMIT = "{\"status\" : \"ERR_LICENSE_OVER_LIMIT\"}";
			LICENSE_WARNING_MESSAGE = "{\"status\" : \"ERR_LICENSE_WARNING_MESSAGE\"}";
			LICENSE_SERVER_PUBLIC_KEY = "FEA9767F5D8CF2DB9BC0904B3021DBF9472CD0A8E1FC361D688AA72F2B622D7C50B7FCDEB74CAD941208FA7BC196ECDFD8FE7F14986AF6BF723E9F53D6CDA4E9";
			this.logger = logger;
		}

		public DocumentSigner()
		{
			LICENSE_OVER_LIMIT = "{\"status\" : \"ERR_LICENSE_OVER_LIMIT\"}";
			LICENSE_WARNING_MESSAGE = "{\"status\" : \"ERR_LICENSE_WARNING_MESSAGE\"}";
			LICENSE_SERVER_PUBLIC_KEY = "FEA9767F5D8CF2DB9BC0904B3021DBF9472CD0A8E1FC361D688AA72F2B622D7C50B7FCDEB74CAD941208FA7BC196ECDFD8FE7F14986AF6BF723E9F53D6CDA4E9";
			// IsLicenseChecked is static, so creating any instance this way clears the license
			// state for all instances.
			DocumentSigner.IsLicenseChecked = false;
		}

		/// <summary>
		/// Arguments: [0] base64 XML, [1] optional XmlSigner JSON; args[0] is decoded before the
		/// try block, so an empty array or invalid base64 throws to the caller instead of producing
		/// a status.
		/// </summary>
		public string SignXML(JArray jArray)
		{
			List<string> args = JArrayToArray(jArray);
			Xml xml = new Xml(System.Convert.FromBase64String(args[0]));
			byte[] theResultData = null;
			// Any exception inside the try leaves this at 3, which CreateResult reports as
			// MORE_THAN_ONE_CERT.
			int returnCode = 3;
			try
			{
				
				XmlSigner signer = null;
				if (args.Count > 1 && args[1] != null)
				{
					signer = JsonConvert.DeserializeObject<XmlSigner>(args[1]);
				}

				CertificateHandle cerHandle = new CertificateHandle();
				X509Certificate2 cert = null;
				// With signer options, the certificate is looked up by the serial they carry;
				// without them, it is loaded from the Windows store.
				if (signer != null)
				{
					cert = cerHandle.GetCertificate(signer.CertificateSerial);
				}
				else
				{
					cert = cerHandle.LoadCertificateFromWindowsStore();
				}


				returnCode = xml.Sign(out theResultData, cert, signer);
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}

			return CreateResult(returnCode, theResultData);
		}

		/// <summary>
		/// Uses the Cms.Sign overload with no certificate argument and has no try block, so
		/// decoding or signing exceptions propagate to the caller.
		/// </summary>
		public string SignCMS(JArray jArray)
		{
			List<string> args = JArrayToArray(jArray);
			Cms cms = new Cms(System.Convert.FromBase64String(args[0]));
			byte[] theResultData = null;
			int returnCode = cms.Sign(out theResultData);

			return CreateResult(returnCode, theResultData);
		}


		/// <summary>
		/// args[0] is a base64 hash value that is signed directly with a certificate from the
		/// Windows store, with no hashing done here.
		/// </summary>
		public string SignHash(JArray jArray)
		{
			List<string> args = JArrayToArray(jArray);
			Cms cms = new Cms(System.Convert.FromBase64String(args[0]));
			byte[] theResultData = null;

			CertificateHandle cerHandle = new CertificateHandle();
			X509Certificate2 cert = cerHandle.LoadCertificateFromWindowsStore();
			int returnCode = cms.SignHash(out theResultData, cert);

			return CreateResult(returnCode, theResultData);
		}

		/// <summary>
		/// Same flow as SignXML, except that argument parsing and base64 decoding sit inside the
		/// try, so bad input yields status 3 instead of an exception.
		/// </summary>
		public string SignPDF(JArray jArray)
		{
			byte[] theResultData = null;
			int returnCode = 3;
			PdfSigner signer = null;
			try
			{
				List<string> ls = JArrayToArray(jArray);
				//pdf data, signer config
				
				Pdf pdf = new Pdf(System.Convert.FromBase64String(ls[0]));
				if (ls.Count > 1 && ls[1] != null)
				{
					signer = JsonConvert.DeserializeObject<PdfSigner>(ls[1]);
				}

				CertificateHandle cerHandle = new CertificateHandle();
				X509Certificate2 cert = null;
				if (signer != null)
				{
					cert = cerHandle.GetCertificate(signer.CertificateSerial);
				}
				else
				{
					cert = cerHandle.LoadCertificateFromWindowsStore();
				}

				returnCode = pdf.Sign(out theResultData, cert, signer);
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}

			return CreateResult(returnCode, theResultData);
		}


		/// <summary>
		/// Requires a second argument: if it is missing, ls[1] throws, and the catch turns this
		/// into status 3. The certificate always comes from the Windows store here, whatever serial
		/// the options carry.
		/// </summary>
		public string SignPDFMutilplePages(JArray jArray)
		{
			byte[] theResultData = null;
			int returnCode = 3;
			try
			{
				List<string> ls = JArrayToArray(jArray);
				Pdf pdf = new Pdf(System.Convert.FromBase64String(ls[0]));
				PdfSigner signer = JsonConvert.DeserializeObject<PdfSigner>(ls[1]);
				CertificateHandle cerHandle = new CertificateHandle();
				X509Certificate2 cert = cerHandle.LoadCertificateFromWindowsStore();

				returnCode = pdf.SignMultiplePages(out theResultData, cert, signer);

			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return CreateResult(returnCode, theResultData);
		}

		/// <summary>
		/// Like SignCMS, this has no certificate argument and no exception handling.
		/// </summary>
		public string SignOffice(JArray jArray)
		{
			List<string> args = JArrayToArray(jArray);
			Office office = new Office(System.Convert.FromBase64String(args[0]));
			byte[] theResultData = null;
			int returnCode = office.Sign(out theResultData);

			return CreateResult(returnCode, theResultData);
		}

		/// <summary>
		/// Arguments: [0] a JSON array text of base64 documents, [1] the file type, [2] the
		/// certificate serial, [3] optional flag to clear the PIN cache, [4] optional signer
		/// options for PDF or XML. One certificate signs every document, and the result lists one
		/// envelope per document in input order; a type that matches no branch yields an empty
		/// list.
		/// </summary>
		public string SinArrData(JArray jArray)
		{
			List<string> ls = new List<string>();
			List<string> args = JArrayToArray(jArray);
			SignerParameters parameters = new SignerParameters();
			parameters.jsArr = args[0];
			parameters.type = args[1];
			parameters.serial = args[2];

			CertificateHandle cerHandle = new CertificateHandle();
			X509Certificate2 cert = cerHandle.GetCertificate(parameters.serial);
			// Clearing happens before any signing, so the first signature in the batch asks for
			// the PIN again.
			if (args.Count > 3 && args[3].Equals(AppConstant.TRUE))
			{
				cerHandle.ClearPINCache(cert);
			}

			// args[0] is itself JSON text, so it is parsed a second time to get the document list.
			List<string> jsonArr = JArrayToArray(JsonConvert.DeserializeObject<JArray>(parameters.jsArr));
			if (parameters.type.Equals(FileType.PDF))
			{

				PdfSigner signer = null;
				if (args.Count > 4)
				{
					signer = JsonConvert.DeserializeObject<PdfSigner>(args[4]);
				}
				foreach (string tmp in jsonArr)
				{
					// sign
					byte[] theResultData = null;
					int returnCode = 3;
					// The try is per document, so one bad PDF adds a status-3 envelope and the
					// loop continues; the CMS, XML, Office and hash branches below have no such
					// guard, and one exception there aborts the whole batch.
					try
					{
						Pdf pdf = new Pdf(System.Convert.FromBase64String(tmp));
						returnCode = pdf.Sign(out theResultData, cert, signer);
					}
					catch (Exception ex)
					{
						Utils.LOG(Logger.ERROR, ex.Message);
					}

					string text = this.CreateResult(returnCode, theResultData);
					ls.Add(text);
				}
			}
			else if (parameters.type.Equals(FileType.CMS) || parameters.type.Equals(FileType.P7s))
			{
				foreach (string tmp in jsonArr)
				{
					// sign
					Cms cms = new Cms(System.Convert.FromBase64String(tmp));
					byte[] theResultData = null;
					int returnCode = cms.Sign(out theResultData, cert);
					string text = this.CreateResult(returnCode, theResultData, null);
					ls.Add(text);
				}
			}
			else if (parameters.type.Equals(FileType.XML))
			{
				XmlSigner signer = null;
				if (args.Count > 4)
				{
					signer = JsonConvert.DeserializeObject<XmlSigner>(args[4]);
				}
				foreach (string tmp in jsonArr)
				{
					// sign
					Xml xml = new Xml(System.Convert.FromBase64String(tmp));
					byte[] theResultData = null;
					int returnCode = xml.Sign(out theResultData, cert, signer);
					string text = this.CreateResult(returnCode, theResultData, null);
					ls.Add(text);
				}
			}
			else if (parameters.type.Equals(FileType.OFFICE) || parameters.type.Equals(FileType.DOCX) || parameters.type.Equals(FileType.XLSX))
			{
				foreach (string tmp in jsonArr)
				{
					// sign
					Office office = new Office(System.Convert.FromBase64String(tmp));
					byte[] theResultData = null;
					int returnCode = office.Sign(out theResultData, cert);
					string text = this.CreateResult(returnCode, theResultData, null);
					ls.Add(text);
				}
			}
			else if (parameters.type.Equals(FileType.CMS_HASH))
			{
				foreach (string tmp in jsonArr)
				{
					// sign
					Cms cms = new Cms(System.Convert.FromBase64String(tmp));
					byte[] theResultData = null;
					int returnCode = cms.SignHash(out theResultData, cert);
					string text = this.CreateResult(returnCode, theResultData, null);
					ls.Add(text);
				}
			}

			return new JsonConverter().ConvertObjectToJsonString<List<string>>(ls);
		}

		/// <summary>
		/// Arguments: [0] a JSON list of ObjData JSON strings, [1] a comma-separated serial list or
		/// null, [2] the clear-PIN flag, [3] "false" to pick among the listed serials. Each item
		/// carries its own type and sigOptions, and each envelope records that type and the signing
		/// serial. An exception outside the per-item guards discards partial results and returns a
		/// single status-3 envelope.
		/// </summary>
		public string SinArrDataAdvanced(JArray jArray)
		{
			try
			{
				List<string> ls = new List<string>();
				List<string> args = JArrayToArray(jArray);
				SignerParameters parameters = new SignerParameters();
				parameters.jsArr = args[0];
				parameters.serial = args[1];

				List<string> listSerial = null;
				if (parameters.serial != null)
					listSerial = new List<string>(parameters.serial.Split(','));

				CertificateHandle cerHandle = new CertificateHandle();

				int returnCode;
				X509Certificate2 cert = null;
				// Three routes: choose among all listed serials, use only the first listed serial
				// with the token and PKCS#11 settings, or fall back to the Windows store when no
				// serial is given.
				if (args.Count > 3 && args[3].Equals(AppConstant.FALSE))
				{
					cert = cerHandle.GetCertificate(listSerial, out returnCode, LANGUAGE);
				}
				else if (listSerial != null)
				{
					cert = cerHandle.GetCertificate(listSerial[0], out returnCode, LANGUAGE, GetCertOnlyFromToken, GetCertByPkcs11);
				}
				else
				{
					cert = cerHandle.LoadCertificateFromWindowsStore(out returnCode, LANGUAGE, GetCertOnlyFromToken, GetCertByPkcs11);
				}

				// The lookup's returnCode decides the error: 0 is reported as 11 (ERR_READ_FILE)
				// and any other value as 2 (BAD_PASSWORD), inside a one-element list.
				if (cert == null)
				{
					string theStr;
					if (returnCode == 0)
						theStr = CreateResult(11, null, parameters.type);
					else
						theStr = CreateResult(2, null, parameters.type);

					ls.Add(theStr);
					return new JsonConverter().ConvertObjectToJsonString<List<string>>(ls);
				}

				if (args.Count > 2 && args[2].Equals(AppConstant.TRUE))
				{
					cerHandle.ClearPINCache(cert);
				}

				List<string> jsonArr = new JsonConverter().ConvertStringToObject<List<string>>(parameters.jsArr);
				// Reset so the first item runs; each item's status then overwrites it, and the
				// loop stops before the next item once one returns 11; for items A, B and C, if B
				// returns 11, the list holds A and B and C is skipped.
				returnCode = 0;
				foreach (string dataJson in jsonArr)
				{
					if (returnCode == 11)
						break;
					ObjData theData = new JsonConverter().ConvertStringToObject<ObjData>(dataJson);
					if (theData.type.Equals(FileType.PDF))
					{
						PdfSigner signer = null;
						if (theData.sigOptions != null)
						{
							signer = new JsonConverter().ConvertStringToObject<PdfSigner>(theData.sigOptions);
						}
						// sign
						byte[] theResultData = null;
						string serial = null;
						// Starts at 3, so an exception in this PDF item is reported as status 3
						// with a null serial, and the remaining items continue.
						int IreturnCode = 3;
						try
						{
							Pdf pdf = new Pdf(System.Convert.FromBase64String(theData.data));
							// Each item looks the certificate up again by the serial of the one
							// chosen above, so every item in the batch is signed under that same
							// serial.
							X509Certificate2 selectedCert = cerHandle.GetCertificate(cert.GetSerialNumberString());
							serial = selectedCert.GetSerialNumberString();
							IreturnCode = pdf.Sign(out theResultData, selectedCert, signer);
						}
						catch (Exception ex)
						{
							Utils.LOG(Logger.ERROR, ex.Message);
						}

						string text = this.CreateResult(IreturnCode, theResultData, theData.type, serial);
						ls.Add(text);
						returnCode = IreturnCode;
					}
					else if (theData.type.Equals(FileType.CMS) || theData.type.Equals(FileType.P7s))
					{
						// sign
						Cms cms = new Cms(System.Convert.FromBase64String(theData.data));
						byte[] theResultData = null;
						X509Certificate2 selectedCert = cerHandle.GetCertificate(cert.GetSerialNumberString());
						int IreturnCode = cms.Sign(out theResultData, selectedCert);
						string text = this.CreateResult(IreturnCode, theResultData, theData.type, selectedCert.GetSerialNumberString());
						ls.Add(text);
						returnCode = IreturnCode;
					}
					else if (theData.type.Equals(FileType.XML))
					{
						Xml xml = new Xml(System.Convert.FromBase64String(theData.data));
						XmlSigner signer = null;
						if (theData.sigOptions != null)
						{
							signer = new JsonConverter().ConvertStringToObject<XmlSigner>(theData.sigOptions);
						}
						// sign
						byte[] theResultData = null;
						X509Certificate2 selectedCert = cerHandle.GetCertificate(cert.GetSerialNumberString());
						int IreturnCode = xml.Sign(out theResultData, selectedCert, signer);
						string text = this.CreateResult(IreturnCode, theResultData, theData.type, selectedCert.GetSerialNumberString());
						ls.Add(text);
						returnCode = IreturnCode;
					}
					else if (theData.type.Equals(FileType.OFFICE) || theData.type.Equals(FileType.DOCX) || theData.type.Equals(FileType.XLSX))
					{
						// sign
						Office office = new Office(System.Convert.FromBase64String(theData.data));
						byte[] theResultData = null;
						X509Certificate2 selectedCert = cerHandle.GetCertificate(cert.GetSerialNumberString());
						int IreturnCode = office.Sign(out theResultData, selectedCert);
						string text = this.CreateResult(IreturnCode, theResultData, theData.type, selectedCert.GetSerialNumberString());
						ls.Add(text);
						returnCode = IreturnCode;
					}
					else if (theData.type.Equals(FileType.CMS_HASH))
					{
						// sign
						Cms cms = new Cms(System.Convert.FromBase64String(theData.data));
						byte[] theResultData = null;
						X509Certificate2 selectedCert = cerHandle.GetCertificate(cert.GetSerialNumberString());
						int IreturnCode = cms.SignHash(out theResultData, selectedCert);
						string text = this.CreateResult(IreturnCode, theResultData, theData.type, selectedCert.GetSerialNumberString());
						ls.Add(text);
						returnCode = IreturnCode;
					}
					else if (theData.type.Equals(FileType.SHA1))
					{

						// Stays 3 only if hashing succeeds and signing overwrites it; otherwise it
						// is either 1 or the signing status.
						int IreturnCode = 3; //default
						byte[] sha1Result = null;
						try
						{
							SHA1 sha1 = new SHA1Managed();
							// The decoded data is hashed here and the 20-byte SHA-1 digest, not
							// the data, is what gets signed.
							sha1Result = sha1.ComputeHash(System.Convert.FromBase64String(theData.data));
						}
						catch (Exception ex)
						{
							// A decoding failure sets status 1 (INVALID_SLOT) and leaves
							// sha1Result null, so the signing step below is skipped.
							IreturnCode = 1;
							Utils.LOG(Logger.ERROR, ex.Message);
						}
						//Sign
						byte[] theResultData = null;
						string serialString = null;
						if (sha1Result != null)
						{
							Cms cms = new Cms(sha1Result);
							X509Certificate2 selectedCert = cerHandle.GetCertificate(cert.GetSerialNumberString());
							IreturnCode = cms.SignHash(out theResultData, selectedCert);
							serialString = selectedCert.GetSerialNumberString();
						}

						string text = this.CreateResult(IreturnCode, theResultData, theData.type, serialString);
						ls.Add(text);
						returnCode = IreturnCode;
					}

				}
				return new JsonConverter().ConvertObjectToJsonString<List<string>>(ls);
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			List<string> lsError = new List<string>();
			// Reached only when the try above threw; the whole request is answered with a single
			// status-3 envelope with empty type.
			string str = CreateResult(3, null, "");

			lsError.Add(str);
			return JsonConvert.SerializeObject(lsError);
		}

		/// <summary>
		/// Returns null for null input instead of throwing.
		/// </summary>
		public static string Base64Encode(byte[] plainText)
		{
			if (plainText == null)
			{
				return null;
			}
			return System.Convert.ToBase64String(plainText);
		}

		/// <summary>
		/// Decodes base64 and reads the bytes as UTF-8 text; null input returns null, and invalid
		/// base64 throws FormatException.
		/// </summary>
		public static string Base64Decode(string base64EncodedData)
		{
			if (base64EncodedData == null)
			{
				return null;
			}
			byte[] base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
			return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
		}

		/// <summary>
		/// Tests for a lock by opening the file with no sharing; FileNotFoundException derives from
		/// IOException, so a missing file also counts as locked, while other exceptions such as
		/// UnauthorizedAccessException propagate.
		/// </summary>
		protected static bool IsFileLocked(FileInfo file)
		{
			FileStream stream = null;

			try
			{
				stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
			}
			catch (IOException)
			{
				//the file is unavailable because it is:
				//still being written to
				//or being processed by another thread
				//or does not exist (has already been processed)
				return true;
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}

			//file is not locked
			return false;
		}

		/// <summary>
		/// Shows a file picker on a separate STA thread and blocks until the user closes it. It
		/// returns a PluginFileInfo JSON with the path and either the base64 content or an error
		/// flag (1 if the file is locked, 0 otherwise), or "" if the user cancels or an exception
		/// occurs.
		/// </summary>
		public string ChooseFile()
		{
			string result = "";
			try
			{
				var openFileDialog1 = new OpenFileDialog();
				openFileDialog1.FilterIndex = 1;
				openFileDialog1.Multiselect = false;
				//Thread is must be in STA MODE to avoid error
				var t = new Thread((ParameterizedThreadStart)(param =>
				{
					// A minimized, topmost owner form is created so the dialog opens in front of
					// other windows.
					if (openFileDialog1.ShowDialog(new Form { WindowState = FormWindowState.Minimized, TopMost = true }) == DialogResult.OK)
					{
						PluginFileInfo theFile = null;

						byte[] data = FileUtils.ReadFileToByte(openFileDialog1.FileName);
						String theContent = "";
						if (data != null)
						{
							theContent = System.Convert.ToBase64String(data);
							theFile = new PluginFileInfo() { path = openFileDialog1.FileName, base64 = theContent };
						}
						else if (IsFileLocked(new FileInfo(openFileDialog1.FileName)))
						{
							theFile = new PluginFileInfo() { path = openFileDialog1.FileName, error = 1 };
						}
						else
						{
							theFile = new PluginFileInfo() { path = openFileDialog1.FileName, error = 0 };
						}
						data = null;
						// The lambda assigns result through closure, which is why the caller can
						// read it only after Join.
						GC.Collect();
						result = new JsonConverter().ConvertObjectToJsonString<PluginFileInfo>(theFile);
					}
				}));
				// Windows Forms dialogs need an STA thread, and the apartment state must be set
				// before Start or it has no effect.
				t.SetApartmentState(ApartmentState.STA);
				t.Start();
				List<Thread> threadList = new List<Thread>
				{
					t
				};
				// Join blocks the calling thread until the dialog thread finishes.
				foreach (Thread thread in threadList)
				{
					thread.Join();
				}
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return result;
		}

		/// <summary>
		/// Returns code -1 with "Xe18" when there are no arguments, and -1 with the validator's
		/// message when the key is rejected. On success it sets the global flag, records the
		/// current connection domain, and returns code 1, not the 0 that CreateResult uses for
		/// success.
		/// </summary>
		public string SetLicenseKey(JArray jArray)
		{
			List<string> ls = JArrayToArray(jArray);
			if (ls == null || ls.Count < 1)
			{
				return CreateJsonResult(-1, "", "Xe18");
			}
			string message;
			if (!LicenseKey.SetLicenseKey(ls[0], out message))
			{
				return CreateJsonResult(-1, "", message);
			}
			IsLicenseChecked = true;
			string domain = ConnectionDetails.domainConnect;
			if (domain != null && !DomainLicensChecked.Contains(domain))
			{
				DomainLicensChecked.Add(domain);
			}
			return CreateJsonResult(1, "", message);
		}

		/// <summary>
		/// Rejects the request with the over-limit status when there is no argument or
		/// ConnectionDetails.UserAgentExists is false; otherwise the first argument is processed by
		/// Utils.SignMessage with the two fixed strings.
		/// </summary>
		public string SignMessage(JArray jArray)
		{
			List<string> ls = JArrayToArray(jArray);
			if ((ls == null) || (ls.Count < 1) || (!ConnectionDetails.UserAgentExists))
			{
				Utils.LOG("ERROR", "AccessDenied");
				return this.LICENSE_OVER_LIMIT;
			}
			String input = ls[0];
			return Utils.SignMessage(LICENSE_WARNING_MESSAGE, LICENSE_SERVER_PUBLIC_KEY, input);
		}


		/// <summary>
		/// Needs three string arguments; a shorter array throws inside the try and returns 1, the
		/// same value the handle itself may return, so callers cannot tell the two cases apart.
		/// </summary>
		public int ValidateCertificate(JArray jArray)
		{
			try
			{
				List<string> parm = JArrayToArray(jArray);
				int res = new CertificateHandle().ValidateCertificate(parm[0], parm[1], parm[2]);
				return res;
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return 1;
		}


		/// <summary>
		/// Same contract as ValidateCertificate, but it calls the handle's base64 variant.
		/// </summary>
		public int ValidateCertificateBase64(JArray jArray)
		{
			try
			{
				List<string> parm = JArrayToArray(jArray);
				int res = new CertificateHandle().ValidateCertificateBase64(parm[0], parm[1], parm[2]);
				return res;
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return 1;
		}

		/// <summary>
		/// Needs two arguments; any exception, including too few arguments, returns 1.
		/// </summary>
		public int CheckValidTime(JArray jArray)
		{
			try
			{
				List<string> parm = JArrayToArray(jArray);
				int res = new CertificateHandle().CheckValidTime(parm[0], parm[1]);
				return res;
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return 1;
		}

		/// <summary>
		/// Base64 counterpart of CheckValidTime, with the same two-argument contract and the same
		/// fallback of 1.
		/// </summary>
		public int CheckValidTimeBase64(JArray jArray)
		{
			try
			{
				List<string> parm = JArrayToArray(jArray);
				int res = new CertificateHandle().CheckValidTimeBase64(parm[0], parm[1]);
				return res;
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return 1;
		}

		/// <summary>
		/// Needs three arguments; any exception returns 1.
		/// </summary>
		public int CheckOCSP(JArray jArray)
		{
			try
			{
				List<string> parm = JArrayToArray(jArray);
				int res = new CertificateHandle().CheckOCSP(parm[0], parm[1], parm[2]);
				return res;
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return 1;
		}


		/// <summary>
		/// Base64 counterpart of CheckOCSP, also falling back to 1.
		/// </summary>
		public int CheckOCSPBase64(JArray jArray)
		{
			try
			{
				List<string> parm = JArrayToArray(jArray);
				int res = new CertificateHandle().CheckOCSPBase64(parm[0], parm[1], parm[2]);
				return res;
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return 1;
		}

		/// <summary>
		/// Needs four arguments; any exception returns 1.
		/// </summary>
		public int CheckCRL(JArray jArray)
		{
			try
			{
				List<string> parm = JArrayToArray(jArray);
				int res = new CertificateHandle().CheckCRL(parm[0], parm[1], parm[2], parm[3]);
				return res;
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return 1;
		}


		/// <summary>
		/// Base64 counterpart of CheckCRL, with the same four-argument contract.
		/// </summary>
		public int CheckCRLBase64(JArray jArray)
		{
			try
			{
				List<string> parm = JArrayToArray(jArray);
				int res = new CertificateHandle().CheckCRLBase64(parm[0], parm[1], parm[2], parm[3]);
				return res;
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return 1;
		}

		/// <summary>
		/// Returns 0 both when no argument is given and when an exception occurs; otherwise it
		/// returns the viewer's own result.
		/// </summary>
		public int ShowCertificateViewer(JArray jArray)
		{
			try
			{
				List<string> parm = JArrayToArray(jArray);
				if (parm.Count > 0)
					return CertificateHandle.ShowCertificateViewer(parm[0]);
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return 0;
		}

		/// <summary>
		/// Accepts any string without checking it, and the value applies to every later lookup in
		/// the process.
		/// </summary>
		public string SetLanguage(JArray jArray)
		{
			List<string> ls = JArrayToArray(jArray);
			if (ls == null || ls.Count < 1)
			{
				return CreateJsonResult(-1, "", "Xe19");
			}
			LANGUAGE = ls[0];
			return CreateJsonResult(1, "", Logger.SUCCESS);
		}

		/// <summary>
		/// Only an exact match with AppConstant.TRUE enables the setting; any other value disables
		/// it, and an empty array returns -1 with "Xe13" and leaves the setting unchanged.
		/// </summary>
		public string SetGetCertFromUsbToken(JArray jArray)
		{
			List<string> ls = JArrayToArray(jArray);
			bool val = false;
			if (ls != null && ls.Count > 0)
			{
				if (ls[0].Equals(AppConstant.TRUE))
				{
					val = true;
				}
			}
			else
			{
				return CreateJsonResult(-1, "", "Xe13");
			}
			GetCertOnlyFromToken = val;
			return CreateJsonResult(1, "", Logger.SUCCESS);
		}

		/// <summary>
		/// Same parsing rule as SetGetCertFromUsbToken, but for the PKCS#11 flag, with "Xe17" for
		/// an empty array.
		/// </summary>
		public string SetGetCertByPkcs11(JArray jArray)
		{
			List<string> ls = JArrayToArray(jArray);
			bool val = false;
			if (ls != null && ls.Count > 0)
			{
				if (ls[0].Equals(AppConstant.TRUE))
				{
					val = true;
				}
			}
			else
			{
				return CreateJsonResult(-1, "", "Xe17");
			}
			GetCertByPkcs11 = val;
			return CreateJsonResult(1, "", Logger.SUCCESS);
		}

		/// <summary>
		/// Same parsing rule, but on success it returns a fixed literal message rather than
		/// Logger.SUCCESS.
		/// </summary>
		public string SetShowCertListDialog(JArray jArray)
		{
			List<string> ls = JArrayToArray(jArray);
			bool theValue = false;
			if (ls != null && ls.Count > 0)
			{
				if (ls[0].Equals(AppConstant.TRUE))
				{
					theValue = true;
				}
			}
			else
			{
				return CreateJsonResult(-1, "", "Xe20");
			}
			ShowCertListDialog = theValue;
			return CreateJsonResult(1, "", "Thiết lập thành công");
		}

		/// <summary>
		/// Returns -1 if the token check throws; otherwise it returns the token's own result.
		/// </summary>
		public int CheckToken()
		{
			try
			{
				return new Pkcs11CryptoToken(null).CheckToken();
			}
			catch (Exception ex)
			{
				Utils.LOG(Logger.ERROR, ex.Message);
			}
			return -1;
		}

		/// <summary>
		/// The first argument equal to AppConstant.TRUE selects USB lookup. The static
		/// ShowCertListDialog value is copied onto the new handle, because each handle starts with
		/// its own setting.
		/// </summary>
		public string GetCertInfo(JArray jArray)
		{
			List<string> ls = JArrayToArray(jArray);
			bool getFromUsb = false;
			if (ls != null && ls.Count > 0 && ls[0].Equals(AppConstant.TRUE))
			{
				getFromUsb = true;
			}
			CertificateHandle cerHandle = new CertificateHandle();
			cerHandle.ShowCertListDialog = ShowCertListDialog; //true show dialog choose from list of certificate
			return cerHandle.GetCertInfo(LANGUAGE, getFromUsb, GetCertByPkcs11);
		}


	}
}
