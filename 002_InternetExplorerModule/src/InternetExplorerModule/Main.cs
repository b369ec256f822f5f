/*
 * Takes JSON requests from the browser script, checks licensing, runs the requested signing or
 * certificate operation and sends the result back through the plugin event. Execute runs Handle on
 * a new thread. Handle reads functionID, args, funcCallback and an optional domain, and stores
 * that domain in the static ConnectionDetails, where LicenseKey later reads it. Until a domain or
 * "app" license is recorded in DocumentSigner, only a few functions are let through. LicenseKey
 * accepts a base64 signed XML license only if its signature, signing certificate, licensed domains
 * and validity window all pass, and Handle sends each reply as the result text, then '*', then the
 * callback name.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PrivoRio.Signatures;
using System.Security.Cryptography.X509Certificates;
using WebSocketsCmd.Server;
using System.Xml;
using Newtonsoft.Json.Linq;
using PrivoRio.Common;
using Newtonsoft.Json;
using System.Threading;
using System.Security.Cryptography;
using InternetExplorerModule;

namespace WebSocketsCmd.Server
{
    /// <summary>
    /// Static checks for a base64 signed XML license, one for browser domains and one for the "app"
    /// license; both return a bool with a message for the caller.
    /// </summary>
    public class LicenseKey
    {
        /// <summary>
        /// Compared with the certificate thumbprint after ToLower, so this value must stay in
        /// lowercase or no license can match.
        /// </summary>
        private static readonly string CertLicenseThumbprint = "1b6389d0f42b1065d4c36811e6129c314d78d669";
        /// <summary>
        /// Subject and issuer are compared with Equals, which is exact and case-sensitive, against
        /// the certificate's simple names.
        /// </summary>
        private static readonly string IssuerCA = "NORVOVAN Certification Authority";
        private static readonly string SubjectCN = "NORVOVAN SOFTWARE - NORVOVAN CA - TEST SIGN";
        /// <summary>
        /// When both start and end tags hold this value after trimming, the date window check is
        /// skipped and the license never expires.
        /// </summary>
        private static readonly string TIME_FOREVER = "00:00:00";
        /// <summary>
        /// Trả giá trị của thẻ tag
        /// Trả null nếu thẻ tag không tồn tại
        /// </summary>
        public static string GetValueByTagName(string data, string tag)
        {
            // A null or empty document or tag gives null without any parsing.
            if (string.IsNullOrEmpty(data) ||
                string.IsNullOrEmpty(tag))
            {
                return null;
            }
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities that the license
            // text refers to.
            xmlDoc.XmlResolver = null;
            string value = null;

            try
            {
                xmlDoc.LoadXml(data);
                XmlNodeList xmlNode = xmlDoc.GetElementsByTagName(tag);
                // Only a tag that occurs exactly once yields a value; zero or several matches give
                // null. InnerXml keeps any child markup inside the tag.
                if (xmlNode.Count == 1)
                {
                    value = xmlNode.Item(0).InnerXml;
                }
                
            }
            catch (Exception ex)
            {
                // Malformed XML is logged and null is returned, so callers must expect null on
                // both bad input and a missing tag.
                Utils.LOG("License.GetValueByTagName", ex.Message);
            }

            return value;
        }
        /// <summary>
        /// Takes the text before the first space and splits it on '/' into month, day and year, in
        /// that order, giving a DateTime at midnight. Any time part is ignored, and a text without
        /// three numeric parts throws.
        /// </summary>
        private static DateTime ConverStringToDate(string source) 
        {
            string[] arrDate = source.Split(' ')[0].Split('/');
            int month = int.Parse(arrDate[0]);
            int day = int.Parse(arrDate[1]);
            int year = int.Parse(arrDate[2]);
            return new DateTime(year, month, day);
        }
        /// <summary>
        /// Kiểm tra chứng thư license
        /// </summary>
        public static bool SetLicenseKey(string xmlLicense, out string message)
        {
            // Failed certificate checks leave message empty, so an empty message with a false
            // result means the identity checks did not pass.
            message = "";
            try
            {
                string domainConnect = ConnectionDetails.domainConnect;
                string domainWithoutHttp = ConnectionDetails.domainWithoutHttp;
                Utils.LOG("SetLicenseKey", "Domain: " + domainConnect);
                Utils.LOG("SetLicenseKey", "Domain: " + domainWithoutHttp);
                // A missing license or an unset domain returns false at once, with no message and
                // no reason logged.
                if (xmlLicense == null ||
                    xmlLicense.Length < 1 ||
                    domainConnect == null ||
                    domainConnect.Length < 1)
                {
                    return false;
                }

                //Load cert license

                byte[] xmlLicenseBytes = System.Convert.FromBase64String(xmlLicense);
                // The bytes are decoded once and then used both for the signature check and for
                // reading tags, so the tags are read from the same bytes that Xml.Verify accepted.
                if (Xml.Verify(xmlLicenseBytes))
                {
                    X509Certificate2 signCert = Xml.GetCertificate(xmlLicenseBytes);
                    // Content is read only if the thumbprint and the subject and issuer names all
                    // match. A mismatch here falls through to the final return with message still
                    // empty.
                    if (signCert != null)
                    {
                        //Check thumbprint
                        if (signCert.Thumbprint.ToLower().Equals(CertLicenseThumbprint))
                        {
                            //Check SubjectCN, IssuerCA
                            string subject = signCert.GetNameInfo(X509NameType.SimpleName, false);
                            string issuer = signCert.GetNameInfo(X509NameType.SimpleName, true);
                            if (subject.Equals(SubjectCN) &&
                                issuer.Equals(IssuerCA))
                            {
                                // Converts the verified bytes to text with the system default
                                // encoding so that GetValueByTagName can read the license fields.
                                string xmlContent = System.Text.Encoding.Default.GetString(xmlLicenseBytes);                                
                                //Check Domain License
                                string licenseDomain = GetValueByTagName(xmlContent, "DonViDuocCap");
                                // "*" in DonViDuocCap accepts any domain. Otherwise the tag is a
                                // comma-separated list, and one matching entry is enough.
                                bool isDomainValid = true;
                                if (!licenseDomain.Equals("*"))
                                {
                                    isDomainValid = false;
                                    // Entries are not trimmed, so a space after a comma becomes
                                    // part of the next entry and stops it from matching exactly.
                                    foreach (string commonName in licenseDomain.Split(','))
                                    {
                                        if (commonName.Equals(domainConnect) || commonName.Equals(domainWithoutHttp))
                                        {
                                            isDomainValid = true;
                                            break;
                                        }
                                        // Also accepts an entry that ends domainConnect, with at
                                        // most a trailing '/'. For example, entry "abc" with
                                        // domainConnect "xabc/" gives index 1 and rest "/", which
                                        // is accepted, while "abc.d" leaves ".d" and is rejected.
                                        if (domainConnect.Contains(commonName))
                                        {
                                            // LastIndexOf takes the final occurrence, so only what
                                            // follows the last copy of the entry is tested.
                                            int index = domainConnect.LastIndexOf(commonName);
                                            string rest = domainConnect.Substring(index + commonName.Length, domainConnect.Length - index - commonName.Length);
                                            if (string.IsNullOrEmpty(rest) || rest.Equals("/"))
                                            {
                                                isDomainValid = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (!isDomainValid)
                                {
                                    //Error
                                    message = "The license not correspond";
                                    Utils.LOG("License.SetLicenseKey", message);
                                    return false;
                                }
                                //Is time valid?
                                string validFromTime = GetValueByTagName(xmlContent, "NgayBatDau");
                                string validToTime = GetValueByTagName(xmlContent, "NgayKetThuc");                                
                                // If either tag differs from TIME_FOREVER, both dates are parsed.
                                // A TIME_FOREVER value on only one side is then parsed as a date,
                                // and that fails.
                                if (!validFromTime.Trim().Equals(TIME_FOREVER) || !validToTime.Trim().Equals(TIME_FOREVER))
                                {
                                    DateTime dtValidFrom = ConverStringToDate(validFromTime);
                                    DateTime dtValidTo = ConverStringToDate(validToTime);
                                    // Both dates fall at midnight, so a license is accepted from
                                    // the first moment of its start day and rejected from the
                                    // first moment of its end day onward.
                                    if (dtValidFrom > DateTime.Now ||
                                        dtValidTo < DateTime.Now)
                                    {
                                        //Error
                                        message = "The license has expired or not yet valid";
                                        Utils.LOG("License.SetLicenseKey", message);
                                        return false;
                                    }
                                }
                                //Success
                                message = "Set license success";
                                Utils.LOG("License.SetLicenseKey", message);
                                return true;

                            }
                        }
                    }
                    else
                    {
                        message = "The license invalid";
                        Utils.LOG("License.SetLicenseKey", "Can not get certificate");
                    }

                }
                else
                {
                    message = "The license invalid";
                }
            }
            catch (Exception ex)
            {
                // Bad base64, a missing tag (null licenseDomain or date) and an unparsable date
                // all end here, with the exception text as the message.
                message = ex.Message;
            }
            // Every path that reaches this point logs the message and reports failure.
            Utils.LOG("License.SetLicenseKey", message);
            return false;
        }
        /// <summary>
        /// Kiểm tra chứng thư license
        /// Org = app
        /// </summary>
        public static bool SetLicenseKeyForApp(string xmlLicense, out string message)
        {
            // Same verification as SetLicenseKey. Only the domain rule differs, and an unset
            // domain is allowed here.
            message = "";
            try
            {
                string domainConnect = ConnectionDetails.domainConnect;
                string domainWithoutHttp = ConnectionDetails.domainWithoutHttp;
                // domainConnect is not required at this point; the rule below depends on it being
                // null.
                if (xmlLicense == null ||
                    xmlLicense.Length < 1)
                {
                    return false;
                }

                //Load cert license
                
                byte[] xmlLicenseBytes = System.Convert.FromBase64String(xmlLicense);
                if (Xml.Verify(xmlLicenseBytes))
                {
                    X509Certificate2 signCert = Xml.GetCertificate(xmlLicenseBytes);
                    if (signCert != null)
                    {
                        //Check thumbprint
                        if (signCert.Thumbprint.ToLower().Equals(CertLicenseThumbprint))
                        {
                            //Check SubjectCN, IssuerCA
                            string subject = signCert.GetNameInfo(X509NameType.SimpleName, false);
                            string issuer = signCert.GetNameInfo(X509NameType.SimpleName, true);
                            if (subject.Equals(SubjectCN) &&
                                issuer.Equals(IssuerCA))
                            {

                                string xmlContent = System.Text.Encoding.Default.GetString(xmlLicenseBytes);

                                //Check Domain License
                                string licenseDomain = GetValueByTagName(xmlContent, "DonViDuocCap");
                                bool isDomainValid = true;
                                // Passes only when DonViDuocCap is exactly "app" and no domain has
                                // been recorded. A request that has already set domainConnect
                                // makes every app license fail.
                                if (!licenseDomain.Equals("app") || domainConnect != null)
                                {
                                    isDomainValid = false;                                    
                                }
                                if (!isDomainValid)
                                {
                                    //Error
                                    message = "The license not correspond";
                                    Utils.LOG("License.SetLicenseKey", message);
                                    return false;
                                }
                                //Is time valid?
                                string validFromTime = GetValueByTagName(xmlContent, "NgayBatDau");
                                string validToTime = GetValueByTagName(xmlContent, "NgayKetThuc");
                                // Same validity window rule as for domain licenses, with midnight
                                // bounds.
                                if (!validFromTime.Trim().Equals(TIME_FOREVER) || !validToTime.Trim().Equals(TIME_FOREVER))
                                {
                                    DateTime dtValidFrom = ConverStringToDate(validFromTime);
                                    DateTime dtValidTo = ConverStringToDate(validToTime);
                                    if (dtValidFrom > DateTime.Now ||
                                        dtValidTo < DateTime.Now)
                                    {
                                        //Error
                                        message = "The license has expired or not yet valid";
                                        Utils.LOG("License.SetLicenseKey", message);
                                        return false;
                                    }
                                }
                                //Success
                                message = "Set license success";
                                Utils.LOG("License.SetLicenseKey", message);
                                return true;

                            }
                        }
                    }
                    else
                    {
                        message = "The license invalid";
                        Utils.LOG("License.SetLicenseKey", "Can not get certificate");
                    }

                }
                else
                {
                    message = "The license invalid";
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            Utils.LOG("License.SetLicenseKey", message);
            return false;
        }
    }
}

namespace InternetExplorerModule
{
    /// <summary>
    /// Clients send the numeric position of a member as functionID, starting at GetCertInfo = 0.
    /// For example, SetLicenseKey is 6, CheckPlugin 7, getVersion 11 and checkPluginAdvanced 13, so
    /// inserting or reordering members changes the protocol.
    /// </summary>
    public enum functionId
    {
        GetCertInfo,
        SignXML,
        SignPDF,
        SignOFFICE,
        SignCMS,
        ChooseFile,
        SetLicenseKey,
        CheckPlugin,
        signArrData,
        signHash,
        signArrDataAdvanced,
        getVersion,
        SignPDFMultiplePages,
        checkPluginAdvanced,
        ValidateCertificate,
        ValidateCertificateBase64,
        CheckValidTime,
        CheckValidTimeBase64,
        CheckOCSP,
        CheckOCSPBase64,
        ShowCertificateViewer,
        CheckCRL,
        CheckCRLBase64,
        SetLanguage,
        Scan,
        OpenDocument,
        BatchScan,
        HandleFile,
        DeleteFile,
        SetIgnoreListFiles,
        GetAllFiles,
        GetFilePreview,
        UploadFile,
        GetDataScanned,
        CheckToken,
        SetGetCertFromUsbToken,
        SetGetCertByPkcs11,
        SetShowCertListDialog,
        ConvertOfficeToPdf,
        GetComputerInfo
    }
    /// <summary>
    /// Static state shared by every Main instance and every Handle thread. Handle writes
    /// domainConnect, and LicenseKey reads both fields.
    /// </summary>
    public class ConnectionDetails
    {
        public static string domainConnect;
        public static string domainWithoutHttp;
    }
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComSourceInterfaces(typeof(IModuleEvents))]
    public class Main
    {
        /// <summary>
        /// JSON property names that Handle expects in each request.
        /// </summary>
        private readonly string FUNC_ID = "functionID";
        private readonly string FUNC_CALLBACK = "funcCallback";
        private readonly string FUNC_ARGS = "args";
        private readonly string DOMAIN = "domain";
        /// <summary>
        /// Each Main starts with its own empty delegate holder, and all replies go out through it.
        /// </summary>
        private IEModuleDelegate m_pluginEvents = new IEModuleDelegate();       
        /// <summary>
        /// Returned as-is by the getVersion request.
        /// </summary>
        public static string VERSION = "1.0.1.0";
        /// <summary>
        /// Returns at once. Handle runs on a new thread, so replies arrive later through
        /// PluginEvents, and several requests may run at the same time.
        /// </summary>
        public void Execute(string text)
        {
            Thread handleThread = new Thread(() => Handle(text));
            handleThread.Start();
        }
        /// <summary>
        /// IEModuleDelegate's + and - return a new copy, so "PluginEvents += handler" works by
        /// replacing this field through the setter.
        /// </summary>
        public IEModuleDelegate PluginEvents
        {
            get { return m_pluginEvents; }
            set { m_pluginEvents = value; }
        }
        /// <summary>
        /// Fires the event on the calling thread, which is the Handle thread when called from a
        /// request.
        /// </summary>
        public void Send(string result) {
            m_pluginEvents.TriggerEvent(result);            
        }
        /// <summary>
        /// Parses the request, applies the license gate, dispatches on functionID, and sends at
        /// most one reply.
        /// </summary>
        public void Handle(string text){
            JObject jsonArr = null;
            int functionID = -1;
            JArray Args = null;
            // Used as the reply target if parsing fails before funcCallback is read. When
            // funcCallback is read but a later step fails, that callback is kept.
            string callback = "getLastError";
            string message = null;
            string result = "";
            try
            {
                try
                {                    

                    // functionID, args and funcCallback are required. A missing property or a
                    // wrong type throws and is answered by the parse-failure reply below.
                    jsonArr = JsonConvert.DeserializeObject<JObject>(text);
                    functionID = jsonArr[FUNC_ID].Value<int>();
                    Args = jsonArr[FUNC_ARGS].Value<JArray>();
                    callback = jsonArr[FUNC_CALLBACK].Value<string>();
                    // The domain is optional. When present, it is also written to the shared
                    // ConnectionDetails.domainConnect, which the license checks in this request
                    // read.
                    if (jsonArr[DOMAIN] != null) {
                        message = jsonArr[DOMAIN].Value<string>();
                        ConnectionDetails.domainConnect = message;
                    }
                    
                }
                catch (Exception ex)
                {
                    Utils.LOG(GetType().ToString(), ex.Message);
                    // Error replies use code -1 and go to whatever callback was read so far.
                    result = DocumentSigner.CreateJsonResult(-1, "", "Can not parse json input");
                    Send(result + "*" + callback);
                    return;
                }
                DocumentSigner vDS = new DocumentSigner();
                //Kiểm tra license                
                //Kiểm tra domain                
                if (!WebSocketsCmd.Server.DocumentSigner.IsLicenseChecked ||
                    message == null ||                    
                    (!DocumentSigner.DomainLicensChecked.Contains(message) &&
                        !message.Equals("*")))
                {                    
                    // Once an "app" license has been recorded, the domain gate is skipped for
                    // every request.
                    if (!DocumentSigner.DomainLicensChecked.Contains("app"))
                    {
                        // Without a license for this domain, only plugin checks, version queries
                        // and setting a license can run, so a page can still load a license.
                        if (!functionID.Equals((int)functionId.CheckPlugin)
                            && !functionID.Equals((int)functionId.SetLicenseKey)
                            && !functionID.Equals((int)functionId.getVersion)
                        && !functionID.Equals((int)functionId.checkPluginAdvanced))
                        {
                            result = DocumentSigner.CreateJsonResult(-1, "", "License not set for: " + message);
                            Utils.LOG(GetType().ToString(), "License not set for: " + message);
                            Send(result + "*" + callback);
                            return;
                        }
                    }
                }
                
                CertificateHandle vCertHandle = new CertificateHandle();
                Utils.LOG(GetType().ToString(), functionID.ToString());
                // functionId members with no case here, such as Scan or UploadFile, leave result
                // as "". The reply is then just '*' plus the callback name.
                switch (functionID)
                {
                    case (int)functionId.GetCertInfo:
                        result = vDS.GetCertInfo(Args);
                        break;
                    case (int)functionId.SignXML:
                        result = vDS.SignXML(Args);
                        break;
                    case (int)functionId.SignPDF:
                        result = vDS.SignPDF(Args);
                        break;
                    case (int)functionId.SignOFFICE:
                        result = vDS.SignOffice(Args);
                        break;
                    case (int)functionId.SignCMS:
                        result = vDS.SignCMS(Args);
                        break;
                    case (int)functionId.signHash:
                        result = vDS.SignHash(Args);
                        break;
                    case (int)functionId.signArrData:
                        result = vDS.SinArrData(Args);
                        break;
                    case (int)functionId.signArrDataAdvanced:
                        result = vDS.SinArrDataAdvanced(Args);
                        break;
                    case (int)functionId.SignPDFMultiplePages:
                        result = vDS.SignPDFMutilplePages(Args);
                        break;
                    case (int)functionId.ChooseFile:                        
                        result = vDS.ChooseFile();                        
                        break;
                    case (int)functionId.SetLicenseKey:                        
                        result = vDS.SetLicenseKey(Args);
                 
                        break;
                    case (int)functionId.CheckPlugin:
                        Utils.LOG(GetType().ToString(), "Plugin already");
                        result = "1";
                        break;
                    // A null from SignMessage is replaced by "1", and the reply always carries the
                    // "SignalReturn:" prefix.
                    case (int)functionId.checkPluginAdvanced:
                        result = vDS.SignMessage(Args);
                        if (result == null)
                        {
                            result = "1";
                        } 
                        result = "SignalReturn:" + result;
                        Utils.LOG(GetType().ToString(), "Plugin already");
                        break;
                    case (int)functionId.getVersion:
                        Utils.LOG(GetType().ToString(), "Plugin version: " + VERSION);
                        result = VERSION;
                        break;
                    case (int)functionId.ValidateCertificate:
                        // The Validate, CheckValidTime, OCSP, CRL and viewer calls return values
                        // that are sent as their ToString text.
                        result = vDS.ValidateCertificate(Args).ToString();
                        break;
                    case (int)functionId.ValidateCertificateBase64:
                        result = vDS.ValidateCertificateBase64(Args).ToString();
                        break;
                    case (int)functionId.CheckValidTime:
                        result = vDS.CheckValidTime(Args).ToString();
                        break;
                    case (int)functionId.CheckValidTimeBase64:
                        result = vDS.CheckValidTimeBase64(Args).ToString();
                        break;
                    case (int)functionId.CheckOCSP:
                        result = vDS.CheckOCSP(Args).ToString();
                        break;
                    case (int)functionId.CheckOCSPBase64:
                        result = vDS.CheckOCSPBase64(Args).ToString();
                        break;
                    case (int)functionId.CheckCRL:
                        result = vDS.CheckCRL(Args).ToString();
                        break;
                    case (int)functionId.CheckCRLBase64:
                        result = vDS.CheckCRLBase64(Args).ToString();
                        break;
                    case (int)functionId.ShowCertificateViewer:
                        result = vDS.ShowCertificateViewer(Args).ToString();
                        break;
                    case (int)functionId.SetLanguage:
                        result = vDS.SetLanguage(Args);
                        break;
                    case (int)functionId.CheckToken:
                        result = vDS.CheckToken().ToString();
                        break;
                    case (int)functionId.SetGetCertFromUsbToken:
                        result = vDS.SetGetCertFromUsbToken(Args);
                        break;
                    case (int)functionId.SetGetCertByPkcs11:
                        result = vDS.SetGetCertByPkcs11(Args);
                        break;
                    case (int)functionId.SetShowCertListDialog:
                        result = vDS.SetShowCertListDialog(Args);
                        break;
                    case (int)functionId.GetComputerInfo:
                        result = Utils.GetComputerInfo();
                        break;
                    
                }
                // A null result from any operation sends nothing, and the page's callback is never
                // called.
                if (result != null)
                {
                    try
                    {
                        // An exception thrown by a subscriber during Send is logged, so it does
                        // not reach the outer handler.
                        Send(result + "*" + callback);
                    }
                    catch (Exception ex1)
                    {
                        Utils.LOG(GetType().ToString(), ex1.Message);
                    }
                    result = "";
                }
                
            }
            catch (Exception ex)
            {
                // Any other failure after parsing, including one inside an operation, is logged
                // only, and no reply is sent for that request.
                Utils.LOG("Main.Execute", ex.Message);
            }
        }
    }
}
