/*
 * Signs XML documents with an RSA certificate and checks such signatures. Every Sign overload that
 * returns a code ends in the X509Certificate2 overload. That overload parses the data bytes and
 * picks a whole-document or single-element reference. It adds a UTC signing-time object and key
 * info, then places the Signature element and returns a SIGNING_RESULT code with the UTF-8 bytes
 * in output. A null XmlSigner means the default behaviour at each option. VerifySignature checks
 * the first Signature against the certificate that GetCertificate pulls out of it. Verify(byte[])
 * only checks against the key in the signature itself.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using PrivoRio.Common;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// Keeps the bytes to sign in data; Sign reads them into a separate XmlDocument and never
    /// changes them, writing the signed copy to output instead.
    /// </summary>
    public class Xml : Data
    {
        // Kí XML bằng chứng thư số
        // Class thực hiện kí XML. Bỗ sung data để tiến hành kí.

        //Nội dung cần kí do nguời dùng truyền vào
        private byte[] _data;
        // _timeSigning - important form 2: ví dụ 20/05/2013 11:45:36
        private DateTime _timeSigning;
        // loại kí
        private XML_SIGING_TYPE _sigingType;

        public XML_SIGING_TYPE sigingType
        {
            get { return _sigingType; }
            set { _sigingType = value; }
        }

        public byte[] data
        {
            get { return _data; }
            set { this._data = value; }
        }

        public DateTime timeSigning
        {
            get { return _timeSigning; }
            set { _timeSigning = value; }
        }

        /// <summary>
        /// Stores the caller's array itself, not a copy, so later changes to that array change what
        /// gets signed or verified.
        /// </summary>
        public Xml(byte[] data)
        {
            this.data = data;
        }

        public Xml()
        {
        }

        /// <summary>
        /// Signs with the certificate from the Windows store and no XmlSigner, so the reference
        /// covers the whole document, the signing time is the current time and the signature goes
        /// at the end of the root element.
        /// </summary>
        public override byte[] Sign()
        {
            try
            {

                // Empty data returns null here rather than the sigBadInput code the main overload
                // would give.
                if (data == null || data.Length == 0)
                {
                    Utils.LOG("XML.Sign", "data.null");
                    return null;
                }

                try
                {
                    byte[] output = null;
                    var clientHelper = new CertificateHandle();
                    var cert = clientHelper.LoadCertificateFromWindowsStore();

                    // Every result code other than sigSuccess collapses to null, so callers of
                    // this overload cannot tell the failure reasons apart.
                    if (Sign(out output, cert, null) == (int)SIGNING_RESULT.sigSuccess)
                        return output;
                }
                catch (Exception e)
                {
                    Utils.LOG("XML.Sign", e.Message);
                }

                return null;

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Utils.LOG("XML.Sign", e.Message);
            }
            return null;
        }

        /// <summary>
        /// Takes the certificate from the Windows store and passes the options through unchanged.
        /// </summary>
        public int Sign(out byte[] output, XmlSigner xmlSigner)
        {
            var clientHelper = new CertificateHandle();
            var cert = clientHelper.LoadCertificateFromWindowsStore();

            return Sign(out output, cert, xmlSigner);
        }

        /// <summary>
        /// Looks up the certificate by serial; if none is found, cert is null and the main overload
        /// returns sigBadKey.
        /// </summary>
        public int Sign(out byte[] output, String serial, XmlSigner xmlSigner)
        {
            var clientHelper = new CertificateHandle();
            var cert = clientHelper.GetCertificate(serial);

            return Sign(out output, cert, xmlSigner);
        }

        /// <summary>
        /// Builds the signed document in a fixed order: the result tag is added, the reference is
        /// chosen, the signing time and key info are set, and only then is the signature computed
        /// and inserted. Any change to xmlDoc after ComputeSignature would break the digest.
        /// </summary>
        public int Sign(out byte[] output, X509Certificate2 cert, XmlSigner xmlSigner)
        {
            output = null;
            try
            {
                
                if (data == null || data.Length == 0)
                {
                    Utils.LOG("XML.Sign", "data.null");
                    return (int)SIGNING_RESULT.sigBadInput;
                }

                // Only an existing signature that fails stops the signing; input with no Signature
                // element gives verifyNotFoundSig and signing goes on. Malformed XML throws inside
                // VerifySignature and ends in the outer catch.
                if(xmlSigner != null && xmlSigner.ValidateBefore)
                {
                    if(VerifySignature(data) == (int)VALIDATE_RESULT.verifyFailed)
                    {
                        return (int)SIGNING_RESULT.sigDataIncludeSigInvalid;
                    }
                }


                XmlDocument xmlDoc = null;

                try
                {
                    using (var stream = new MemoryStream(data))
                    {
                        xmlDoc = new XmlDocument();
                        // With no resolver, external DTDs and entities are not fetched. Without
                        // whitespace preservation, whitespace-only text is dropped on load, so the
                        // output text can differ in layout from the input.
                        xmlDoc.XmlResolver = null;
                        xmlDoc.PreserveWhitespace = false;
                        xmlDoc.Load(stream);
                    }

                    

                    if (xmlDoc == null)
                    {
                        Utils.LOG("XML.Sign", "xmlDoc.null");
                        return (int)SIGNING_RESULT.sigBadInput;
                    }
                }
                catch (Exception e)
                {
                    Utils.LOG("XML.Sign", e.Message);
                    return (int)SIGNING_RESULT.sigBadInput;
                }



                // Su dung cac tinh huong #2, #4, #5, #6
                if (xmlSigner != null && !String.IsNullOrEmpty(xmlSigner.TagSaveResult))
                {
                    // The result element is created before signing, so with a whole-document
                    // reference its empty form is covered by the digest. The signature placed into
                    // it afterwards is removed by the enveloped transform.
                    XmlNodeList lstNode = xmlDoc.GetElementsByTagName(xmlSigner.TagSaveResult);
                    // Neu tagsaveresult chua ton tai
                    if (lstNode != null && lstNode.Count == 0)
                    {
                        //Thi tao n phan tu voi ten la tagsaveresylt insert vao sau tagsaverresult
                        XmlNode newElem = xmlDoc.CreateNode("element", xmlSigner.TagSaveResult, "");
                        // CreateNode with an empty namespace URI makes an element in no namespace,
                        // appended as the last child of the root.
                        xmlDoc.DocumentElement.AppendChild(newElem);
                    }
                }
                // Create a SignedXml object.
                SignedXml signedXml = new SignedXml(xmlDoc);


                // Add the key to the SignedXml document.
                if (cert == null)
                {
                    Utils.LOG("XML.Sign", "cert.null");
                    return (int)SIGNING_RESULT.sigBadKey;
                }
                // Checks that the certificate carries a private key before GetRSAPrivateKey is
                // asked for it.
                if (cert.PrivateKey == null)
                {
                    Utils.LOG("XML.Sign", "cert.privatekey.null");
                    return (int)SIGNING_RESULT.sigNotFoundPrvKey;
                }

                signedXml.SigningKey = cert.GetRSAPrivateKey();

                if (xmlSigner != null && xmlSigner.SignatureMethod != null)
                {
                    // The names are matched without regard to case; any other value leaves the
                    // default SignatureMethod of SignedXml in place.
                    if (xmlSigner.SignatureMethod.ToLower().Equals("sha1-rsa"))
                        signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
                    else if (xmlSigner.SignatureMethod.ToLower().Equals("sha256-rsa"))
                        signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                }
                // Create a reference to be signed.
                // You can set the Id property of a Signature so you can refer to the signature

                
                signedXml.Signature.Id = "signature";

                // With TagSigning set, only one element is signed, referenced by its Id; otherwise
                // the branch at the else signs the whole document.
                if (xmlSigner != null && !String.IsNullOrEmpty(xmlSigner.TagSigning))
                {
                    XmlNodeList lstNode = xmlDoc.GetElementsByTagName(xmlSigner.TagSigning);
                    if (lstNode == null || lstNode.Count == 0)
                    {
                        return (int)SIGNING_RESULT.sigXmlNotFoundTagName;
                    }

                    XmlNode node1 = null;

                    if (!String.IsNullOrEmpty(xmlSigner.ParrentTagSigning))
                    {
                        foreach (XmlNode node in lstNode)
                        {
                            // Compares against the parent's qualified Name, so a prefixed parent
                            // such as a:Body does not match a ParrentTagSigning of Body.
                            if (node.ParentNode.Name.Equals(xmlSigner.ParrentTagSigning))
                            {
                                node1 = node;
                                break;
                            }
                        }
                        // Neu khong tim thi lay thang dau tien
                        if (node1 == null)
                        {
                            node1 = lstNode[0];
                        }
                    }
                    else
                    {
                        node1 = lstNode[0];
                    }

                    String pId = null;

                    // Tries the attribute names Id, ID, id and iD in that order and takes the
                    // first one with a non-empty value.
                    pId = node1.Attributes["Id"] == null ? null : node1.Attributes["Id"].Value;
                    if (String.IsNullOrEmpty(pId))
                    {
                        pId = node1.Attributes["ID"] == null ? null : node1.Attributes["ID"].Value;
                    }
                    if (String.IsNullOrEmpty(pId))
                    {
                        pId = node1.Attributes["id"] == null ? null : node1.Attributes["id"].Value;
                    }
                    if (String.IsNullOrEmpty(pId))
                    {
                        pId = node1.Attributes["iD"] == null ? null : node1.Attributes["iD"].Value;
                    }
                    if (String.IsNullOrEmpty(pId))
                    {
                        // When the element has none of those attributes, an Id is written onto it,
                        // from NodeToSign or else signerid01, so the output document carries the
                        // new attribute.
                        if (String.IsNullOrEmpty(xmlSigner.NodeToSign))
                        {
                            ((XmlElement)node1).SetAttribute("Id", "signerid01");
                        }
                        else
                        {
                            ((XmlElement)node1).SetAttribute("Id", xmlSigner.NodeToSign);
                        }
                        pId = node1.Attributes["Id"] == null ? null : node1.Attributes["Id"].Value;

                    }

                    // Only reached if the attribute set above cannot be read back; returns
                    // sigXmlCantRefID.
                    if (String.IsNullOrEmpty(pId))
                        return (int)SIGNING_RESULT.sigXmlCantRefID;


                    // A fragment URI makes SignedXml find the element whose Id-style attribute
                    // equals pId.
                    Reference reference1 = new Reference("#" + pId);

                    // The enveloped transform removes the Signature element from the digested
                    // content, so the signature can later sit inside the signed element without
                    // breaking its own digest.
                    XmlDsigEnvelopedSignatureTransform trans = new XmlDsigEnvelopedSignatureTransform();
                    reference1.AddTransform(trans);

                    // Only sha256 in any letter case changes the digest; any other value keeps the
                    // Reference default.
                    if (xmlSigner != null && xmlSigner.DigestMethod != null && xmlSigner.DigestMethod.ToLower().Equals("sha256"))
                        reference1.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

                    signedXml.AddReference(reference1);
                }
                else
                {
                    Reference reference = new Reference();
                    // An empty Uri refers to the whole document that contains the signature.
                    reference.Uri = "";
                    XmlDsigEnvelopedSignatureTransform trans = new XmlDsigEnvelopedSignatureTransform();
                    reference.AddTransform(trans);
                    if (xmlSigner != null && xmlSigner.DigestMethod != null && xmlSigner.DigestMethod.ToLower().Equals("sha256"))
                        reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

                    signedXml.AddReference(reference);
                }

                // Add SigningTime

                string lstDate = null;

                // Convert time to timezone UTC
                if (xmlSigner != null && xmlSigner.SigningTime != null)
                {
                    // SigningTime is a local time string in day/month/year hour:minute:second
                    // form. If it cannot be parsed, the current time is used instead, so a bad
                    // string never fails the signing.
                    lstDate = FormatBeforeSigning(xmlSigner.SigningTime);
                    if (lstDate == null)
                    {
                        // Neu khong xac dinh đay chính la thong bao loi 2
                        lstDate = FormatBeforeSigningCurrent(DateTime.Now);
                    }
                }
				else
                {
                    lstDate = FormatBeforeSigningCurrent(DateTime.Now);
                }
                

                if (lstDate != null)
                {
                    // Builds SignatureProperties/SignatureProperty/SigningTime. SigningTime alone
                    // is in the xmldsig namespace, and the other two elements carry no namespace.
                    XmlElement signaturePropertiesRoot = xmlDoc.CreateElement("SignatureProperties");

                    signaturePropertiesRoot.SetAttribute("Id", "idSignatureProperties");

                    XmlElement signingTimeElem = xmlDoc.CreateElement("SigningTime", "http://www.w3.org/2000/09/xmldsig#");
                    signingTimeElem.InnerText = lstDate;
                    if (signingTimeElem != null)
                    // Propertiy: Date Sign
                    {
                        XmlElement prop1 = xmlDoc.CreateElement("SignatureProperty");
                        // The target #signature points at the Id given to the Signature element
                        // earlier; changing either value alone breaks that link.
                        prop1.SetAttribute("Target", "#signature");
                        prop1.AppendChild(signingTimeElem);
                        signaturePropertiesRoot.AppendChild(prop1);
                        DataObject d1 = new DataObject();
                        // SelectNodes(".") yields a node list holding just the SignatureProperties
                        // element, which becomes the content of an Object inside the Signature.
                        d1.Data = signaturePropertiesRoot.SelectNodes(".");
                        signedXml.AddObject(d1);
                    }
                }

                // Add info KeyInfo section
                var keyInfo = new KeyInfo();
                // KeyInfo gets two clauses: the raw RSA public key, then the certificate with its
                // subject name. GetCertificate later depends on the single X509Certificate element
                // this writes.
                keyInfo.AddClause(new RSAKeyValue((RSA)cert.PublicKey.Key));

                // Create a new KeyInfo X509KeyInfoX509Data object, add the X509 Certificate.
                var keyInfoX509Data = new KeyInfoX509Data(cert);

                keyInfoX509Data.AddSubjectName(cert.SubjectName.Name);
                keyInfo.AddClause(keyInfoX509Data);

                // Add keyInfo to signedXml.
                signedXml.KeyInfo = keyInfo;

                // Ready for sign
                signedXml.ComputeSignature();

                // Do sign
                var signatureElem = signedXml.GetXml();

                // xu li trong case #2, #4, #5, #6
                if (xmlSigner != null && !String.IsNullOrEmpty(xmlSigner.TagSaveResult))
                {
                    // The result element normally exists because it was created before signing, so
                    // the signature lands in its first match. The root fallback only runs if that
                    // element has gone missing.
                    XmlNodeList lstNode = xmlDoc.GetElementsByTagName(xmlSigner.TagSaveResult);
                    //Neu store doc element xac dinh thi them signature vao sau no
                    if (lstNode != null && lstNode.Count == 0)
                    {
                        xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(signatureElem, true));
                    }
                    else
                    {
                        lstNode[0].AppendChild(xmlDoc.ImportNode(signatureElem, true));
                    }
                }
                else
                {
                    // old: check in v2 for case #4, note: it not have case #5  
                    xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(signatureElem, true));
                }
                Utils.LOG("XML.Sign", "ok");

                // The output is the UTF-8 bytes of OuterXml, which the verify methods decode as
                // UTF-8.
                output = Encoding.UTF8.GetBytes(xmlDoc.OuterXml);

                return (int)SIGNING_RESULT.sigSuccess;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Utils.LOG("XML.Sign", e.Message);

                // Exceptions whose message contains the English null-reference text or the given
                // Vietnamese phrase return the bare code 11 instead of an enum member. All other
                // exceptions return sigSigningFailed.
                if (e.Message.Contains("Object reference not set to an instance of an object.") ||
                    e.Message.Contains("Không thể tìm thấy")
                    )
                    //Khong tim thay cert
                    return 11;
                //Lỗi khi ký
                return (int)SIGNING_RESULT.sigSigningFailed;

            }
        }

        /// <summary>
        /// Checks the instance's data with the chain-checking verification and returns its
        /// VALIDATE_RESULT code.
        /// </summary>
        public override int Verify() { return VerifySignature(data); }

        /// <summary>
        /// Returns true only if the first Signature element validates against the key info inside
        /// it; no certificate chain is built. Malformed XML makes LoadXml throw to the caller,
        /// since nothing here catches it.
        /// </summary>
        public static bool Verify(byte[] signedData)
        {
            if (signedData == null)
            {
                return false;
            }
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(Encoding.UTF8.GetString(signedData));

            var signedXml = new SignedXml(doc);
            var nodeList = doc.GetElementsByTagName("Signature");

            if (nodeList == null || nodeList.Count == 0)
            {
                return false;
            }

            // Only the first Signature in document order is loaded, so any further signatures in
            // the same document are not checked.
            signedXml.LoadXml((XmlElement) nodeList[0]);

            return signedXml.CheckSignature();

        }

         public static int VerifySignature(byte[] signedData)
        {
            if (signedData == null)
            {
                return (int)VALIDATE_RESULT.verifyBadInput;
            }
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(Encoding.UTF8.GetString(signedData));

            var signedXml = new SignedXml(doc);
            var nodeList = doc.GetElementsByTagName("Signature");

            if (nodeList == null || nodeList.Count == 0)
            {
                return (int)VALIDATE_RESULT.verifyNotFoundSig;
            }

            signedXml.LoadXml((XmlElement) nodeList[0]);

            // the signature must be made with its embedded certificate, and that certificate must chain to a trusted root
            X509Certificate2 cert = GetCertificate(Encoding.UTF8.GetBytes(nodeList[0].OuterXml));
            X509Chain chain = new X509Chain();
            // The chain is built without consulting revocation lists, so only chain building to a
            // trusted root decides the outcome. A null certificate from GetCertificate gives
            // verifyFailed.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (cert != null && signedXml.CheckSignature(cert, true) && chain.Build(cert))
                return (int)VALIDATE_RESULT.verifySuccess;

            return (int)VALIDATE_RESULT.verifyFailed;

        }

        /// <summary>
        /// Decodes the bytes with Encoding.Default, not UTF-8, and returns null on null input, on
        /// parse or Base64 errors, or when the count of X509Certificate elements is not exactly
        /// one.
        /// </summary>
        public static X509Certificate2 GetCertificate(byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            X509Certificate2 cert = null;
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlNodeList nodeList;
            string certString = null;
            try
            {
                doc.LoadXml(System.Text.Encoding.Default.GetString(data));
                nodeList = doc.GetElementsByTagName("X509Certificate");
                // Zero or several X509Certificate elements leave certString null, so the method
                // returns null rather than picking one.
                if (nodeList.Count == 1)
                {
                    certString = nodeList.Item(0).InnerXml;
                }

                if (certString != null)
                {
                    // The element text is the Base64 DER form of the certificate; bad Base64
                    // throws and is logged by the catch.
                    cert = new X509Certificate2(Convert.FromBase64String(certString));
                }
            }
            catch (Exception e)
            {
                Utils.LOG("XML.GetCertificate", e.Message);
            }
            return cert;

        }

        /// <summary>
        /// Hàm thêm chữ kí vào KHUYẾN CÁO KHÔNG NÊN SỬ DỤNG
        /// </summary>
        /// <param name="signaturePropertiesRoot"></param>
        /// <param name="content"></param>
        /// <param name="doc"></param>
        public void AddProperty(XmlElement signaturePropertiesRoot, XmlElement content, XmlDocument doc)
        {

            if (content == null)
            {
                throw new ArgumentNullException("content");
            }
            // Adds a SignatureProperty with fixed id SigningTime and Target idDateSigning under
            // the given root. The element is created by doc, which must own
            // signaturePropertiesRoot and content for the append to work.
            XmlElement signatureProperty = doc.CreateElement("SignatureProperty");
            signatureProperty.SetAttribute("id", "SigningTime");
            signatureProperty.SetAttribute("Target", "idDateSigning");
            signatureProperty.AppendChild(content);
            signaturePropertiesRoot.AppendChild(signatureProperty);


        }
        #region Helps

        /// <summary>
        /// Splits on a space, then the first part on slash into day, month and year and the second
        /// on colon into hour, minute and second. Any other piece count, a non-number or an
        /// impossible date returns null. For example, a string with only a date part splits into
        /// one piece and returns null.
        /// </summary>
        private static string FormatBeforeSigning(string dateTime)
        {

            try
            {
                //Cho nay co the gieo loi theo 2 cach
                var str = dateTime.Split(' ');

                // loi cu phap
                if (str.Length != 2) return null;

                var dates = str[0].Split('/');
                var times = str[1].Split(':');

                //Loi cu phap
                if (dates.Length != 3 || times.Length != 3) return null;

                int day = int.Parse(dates[0]);
                int month = int.Parse(dates[1]);
                int year = int.Parse(dates[2]);

                int hour = int.Parse(times[0]);
                int minute = int.Parse(times[1]);
                int second = int.Parse(times[2]);

                // The parsed values are read as local time, then converted to UTC before
                // formatting with the invariant culture.
                var formDate = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
                var toDate = formDate.ToUniversalTime();

                return toDate.ToString(Constants.XML_DATE_FORM, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Utils.LOG(Constants.RESOURCE.XML_SIGN_FORMAT_TIME, e.Message);

            }

            return null;
        }

        /// <summary>
        /// Converts the given time to UTC and formats it the same way as FormatBeforeSigning; it
        /// returns null only if formatting throws.
        /// </summary>
        private static string FormatBeforeSigningCurrent(DateTime now)
        {
            try
            {
                var toDate = now.ToUniversalTime();
                return toDate.ToString(Constants.XML_DATE_FORM,
                System.Globalization.CultureInfo.InvariantCulture);
            }
            catch(Exception e)
            {
                Utils.LOG(Constants.RESOURCE.XML_SIGN_FORMAT_TIME, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Opens a new provider object on the same existing key container, keeping its container
        /// name, key number and machine-store flag, with provider type 24.
        /// </summary>
        private static RSACryptoServiceProvider recreateKey(RSACryptoServiceProvider _privateKey)
        {
            CspKeyContainerInfo keyInfo = _privateKey.CspKeyContainerInfo;
            CspParameters cspParams = new CspParameters(24)
            {
                KeyContainerName = keyInfo.KeyContainerName,
                KeyNumber = (int)keyInfo.KeyNumber,
                Flags = CspProviderFlags.UseExistingKey

            };
            // The machine-store flag is carried over so the container is looked up in the same
            // store as the original key.
            if (keyInfo.MachineKeyStore)
                cspParams.Flags |= CspProviderFlags.UseMachineKeyStore;

            // The provider name is copied only when the original provider already has type 24;
            // otherwise the default provider for that type is used.
            if (keyInfo.ProviderType == 24)
                cspParams.ProviderName = keyInfo.ProviderName;

            return new RSACryptoServiceProvider(cspParams);
        }

        #endregion
    }
}
