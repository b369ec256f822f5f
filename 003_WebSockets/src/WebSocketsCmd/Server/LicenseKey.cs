/*
 * Validates a Base64-encoded, XML-signed license. Both public entry points decode the license and
 * check its signature with Xml.Verify. They then require the embedded certificate's thumbprint and
 * simple names to equal fixed constants. After that they read the domain, startDate and endDate
 * elements through GetValueByTagName. SetLicenseKey matches the domain list against the connecting
 * domain held in ConnectionDetails' static fields, while SetLicenseKeyForApp accepts only a
 * "localhost" domain with no connecting domain. Each returns a bool plus a message through an out
 * parameter, and any exception turns into false with the exception's message.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using PrivoRio.Signatures;
using PrivoRio.Common;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;

namespace WebSocketsCmd.Server
{
    public class LicenseKey
    {
        /// <summary>
        /// Compared against the certificate thumbprint after lowercasing, so it must be kept in
        /// lowercase hex.
        /// </summary>
        private static readonly string PUTHUMBPPRINT = "b7272514a8e60d316d1d2bd4103ac2436f65903d";
        /// <summary>
        /// Compared against the issuer's simple name (GetNameInfo with forIssuer true), despite the
        /// variable it is matched with being called organizationName.
        /// </summary>
        private static readonly string ORGANIZATIONNAME = "HORNBILL TECH LLC";
        /// <summary>
        /// Compared against the subject's simple name (GetNameInfo with forIssuer false).
        /// </summary>
        private static readonly string SIMPLENAME = "NORVOVAN Digital Signature";
       
        /// <summary>
        /// Sentinel date value meaning the license has no start or end limit.
        /// </summary>
        private static readonly string NULLNAME = "nil";
        // Get value c???a tagname
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetValueByTagName(string data, string tag)
        {
            // Null or empty input returns null without parsing.
            if (String.IsNullOrEmpty(data) || String.IsNullOrEmpty(tag))
            {
                return null;
            }
            // Kh???i t???o ?????i t?????ng xml
            XmlDocument xmldoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while the license XML
            // loads.
            xmldoc.XmlResolver = null;
            XmlNodeList xmlnode;
            string retVal = null;

            try
            {
                //load xml
                xmldoc.LoadXml(data);
                xmlnode = xmldoc.GetElementsByTagName(tag);

                // Only a single matching element counts; zero or duplicate tags return null.
                // InnerXml keeps child markup and escapes, so "a&amp;b" stays escaped.
                if (xmlnode.Count == 1)
                {
                    // Gi?? tr??? sau khi d???ch
                    retVal = xmlnode.Item(0).InnerXml;
                }

            }
            catch (Exception ex)
            {
                // Malformed XML is logged and yields null.
                Utils.LOG("#35 Read Value Byte Tag Name :", ex.Message);
            }

            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DateTime ConvertStrDateInYear(string strDate)
        {
            // Expects month/day/year before the first space and drops any time part, so "3/4/…"
            // means March 4, not April 3.
            string[] d = strDate.Split(' ')[0].Split('/');
            int month = int.Parse(d[0]);
            int day = int.Parse(d[1]);
            int year = int.Parse(d[2]);

            // Out-of-range parts throw ArgumentOutOfRangeException, and a short string throws
            // IndexOutOfRangeException; both are caught by the callers' outer catch.
            System.DateTime dateReturn = new System.DateTime(year, month, day);
            return dateReturn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetLicenseKey(string xmlLicense, out string message)
        {
            message = "";
            try
            {
                // Static connection state is read at call time, so it must already hold the domain
                // of the connection being licensed.
                string domain = WebSockets.Server.ConnectionDetails.domainConnect;
                string domain1 = WebSockets.Server.ConnectionDetails.domainWithoutHttp;
                Utils.LOG("ws >> setLicense", "DomainConnect "+ domain);
                Utils.LOG("ws >> setLicense", "DomainConnect " + domain1);
                // This early exit returns false with an empty message and nothing logged after the
                // two domain lines.
                if (xmlLicense == null || xmlLicense.Length < 1 || domain == null || domain.Length < 1)
                {
                    return false;
                }
                // Decode String xml ra Byte
                byte[] dataByteLicense = System.Convert.FromBase64String(xmlLicense);

                // The signature is checked before any content of the license is trusted.
                if (PrivoRio.Signatures.Xml.Verify(dataByteLicense))
                {
                    // Get Certificate Trong Xml?
                    System.Security.Cryptography.X509Certificates.X509Certificate2 x509Certificate = PrivoRio.Signatures.Xml.GetCertificate(dataByteLicense);

                    if (x509Certificate != null)
                    {
                        // Check PUThumbpprint
                        if (x509Certificate.Thumbprint.ToLower().Equals(PUTHUMBPPRINT))
                        {
                            // SimpleName c???a Certificate
                            string OrganizationUnitName = x509Certificate.GetNameInfo(X509NameType.SimpleName, false);
                            // OrganizationName c???a Certificate
                            string organizationName = x509Certificate.GetNameInfo(X509NameType.SimpleName, true);
                            // Both comparisons are exact and case-sensitive; on a thumbprint or
                            // name mismatch control falls through to the final log with the
                            // message still empty.
                            if (OrganizationUnitName.Equals(SIMPLENAME) && organizationName.Equals(ORGANIZATIONNAME))
                            {
                                // Xml license dang string
                                string dataXmlLicense = System.Text.Encoding.Default.GetString(dataByteLicense);
                                // Get list domain trong license
                                string domains = GetValueByTagName(dataXmlLicense, "domain");

                                // A domain value of "nil" skips the domain check entirely.
                                bool isCheckDomain = true;

                                if (!domains.Equals("nil"))
                                {
                                    isCheckDomain = false;
                                    // Check each licensed domain against the connecting domain
                                    foreach (string item in domains.Split(','))
                                    {
                                        // Entries come from splitting on commas with no trimming,
                                        // so " a.b" with a leading space matches nothing. An exact
                                        // match to either form of the connecting domain accepts
                                        // immediately.
                                        if (item.Equals(domain) || item.Equals(domain1))
                                        {
                                            isCheckDomain = true;
                                            break;
                                        }
                                        else if (domain.Contains(item))
                                        {
                                            int lastIndex = domain.LastIndexOf(item);
                                            string str = domain.Substring(lastIndex + item.Length, domain.Length - lastIndex - item.Length);
                                            // The licensed domain must start at a host label boundary
                                            bool atLabelStart = lastIndex == 0
                                                || item.StartsWith(".")
                                                || domain[lastIndex - 1] == '.'
                                                || domain[lastIndex - 1] == '/';
                                            if (atLabelStart && (string.IsNullOrEmpty(str) || str.Equals("/")))
                                            {
                                                isCheckDomain = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                // Check domain kh??ng th??nh c??ng -> fail
                                if (!isCheckDomain)
                                {
                                    // Domain mismatch stops the check before the dates are read.
                                    message = "Luu ??, khong tim thay key tuong ung voi domain";
                                    Utils.LOG("License #248 " , message);
                                    return false;
                                }

                                string dateStart = GetValueByTagName(dataXmlLicense,"startDate");//
                                string dateEnd = GetValueByTagName(dataXmlLicense, "endDate");
                                // Check ng??y h???t h???n

                                if (!dateStart.Trim().Equals(NULLNAME) || !dateEnd.Trim().Equals(NULLNAME))
                                {

                                    // Both bounds are parsed as soon as either one is not "nil".
                                    DateTime startDate = ConvertStrDateInYear(dateStart);
                                    // Parsed dates fall at midnight and are compared with local
                                    // DateTime.Now, so any moment on the end day itself is already
                                    // later than endDate and is rejected.
                                    DateTime endDate = ConvertStrDateInYear(dateEnd);

                                    // N???u ng??y b??y gi??? < startDate v?? > endDate --> fail 
                                    if (startDate > System.DateTime.Now || endDate < System.DateTime.Now)
                                    {
                                        message = "Luu ??, License hien da het han su dung";
                                        Utils.LOG("License #248 ", message);
                                        return false;
                                    }
                                }

                                // T???t c??? ok -> return true
                                message = "Luu ??, License hien su dung thanh cong";
                                Utils.LOG("License #248 ", message);
                                return true;
                            }
                        }
                    }
                    else
                    {
                        message = "Luu ??, Khong tim thay thong tin Xml Certificate";
                        Utils.LOG("License #248 ", "Khong tim thay thong tin Xml Certificate");
                    }
                } else
                {
                    message = "Luu ??, Khong tim thay thong tin Xml Certificate";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including parse errors from the helpers above, is reported
                // through message and returns false.
                message = ex.Message;
            }
            // Reached by every failure not returned earlier; after a signature, thumbprint or name
            // mismatch, message may still be empty.
            Utils.LOG("License #248 ", message);
            return false;
        }


        /// <summary>
        /// Runs the same decode, signature, certificate and date pipeline as SetLicenseKey, but
        /// with a different domain rule.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetLicenseKeyForApp(string xmlLicense, out string message)
        {
            message = "";
            try
            {
                string domain = WebSockets.Server.ConnectionDetails.domainConnect;
                string domain1 = WebSockets.Server.ConnectionDetails.domainWithoutHttp;
                // Unlike SetLicenseKey, a null connecting domain does not end the check here.
                if (xmlLicense == null || xmlLicense.Length < 1)
                {
                    return false;
                }
                // Decode String xml ra Byte
                byte[] dataByteLicense = System.Convert.FromBase64String(xmlLicense);

                if (PrivoRio.Signatures.Xml.Verify(dataByteLicense))
                {
                    // Get Certificate Trong Xml?
                    System.Security.Cryptography.X509Certificates.X509Certificate2 x509Certificate = PrivoRio.Signatures.Xml.GetCertificate(dataByteLicense);

                    if (x509Certificate != null)
                    {
                        // Check PUThumbpprint
                        if (x509Certificate.Thumbprint.ToLower().Equals(PUTHUMBPPRINT))
                        {
                            // SimpleName c???a Certificate
                            string OrganizationUnitName = x509Certificate.GetNameInfo(X509NameType.SimpleName, false);
                            // OrganizationName c???a Certificate
                            string organizationName = x509Certificate.GetNameInfo(X509NameType.SimpleName, true);
                            if (OrganizationUnitName.Equals(SIMPLENAME) && organizationName.Equals(ORGANIZATIONNAME))
                            {
                                // Xml license dang string
                                string dataXmlLicense = System.Text.Encoding.Default.GetString(dataByteLicense);
                                // Get list domain trong license

                                string domains = GetValueByTagName(dataXmlLicense, "domain");

                                bool isCheckDomain = true;

                                // Passes only when the domain tag is exactly "localhost" and
                                // domainConnect is null; a "localhost" license checked during a
                                // connection that set domainConnect fails.
                                if (!domains.Equals("localhost") || domain != null)
                                {
                                    isCheckDomain = false;
                                }

                                // Check domain kh??ng th??nh c??ng -> fail
                                if (!isCheckDomain)
                                {
                                    message = "Luu ??, khong tim thay key tuong ung voi domain";
                                    Utils.LOG("License #248 " , message);
                                    return false;
                                }

                                string dateStart = GetValueByTagName(dataXmlLicense, "startDate");
                                string dateEnd = GetValueByTagName(dataXmlLicense, "endDate");
                                // Check ng??y h???t h???n
                                if (!dateStart.Trim().Equals(NULLNAME) || !dateEnd.Trim().Equals(NULLNAME))
                                {
                                    // Both bounds are parsed as soon as either one is not "nil",
                                    // and they are compared with local time as in SetLicenseKey.
                                    DateTime startDate = ConvertStrDateInYear(dateStart);
                                    DateTime endDate = ConvertStrDateInYear(dateEnd);

                                    // N???u ng??y b??y gi??? < startDate v?? > endDate --> fail 
                                    if (startDate > System.DateTime.Now || endDate < System.DateTime.Now)
                                    {
                                        message = "Luu ??, License hien da het han su dung";
                                        Utils.LOG("License #248 " , message);
                                        return false;
                                    }
                                }
                                // T???t c??? ok -> return true
                                message = "Luu ??, License hien su dung thanh cong";
                                Utils.LOG("License #248 ", message);
                                return true;
                            }
                        }
                    }
                    else
                    {
                        message = "Luu ??, Khong tim thay thong tin Xml Certificate";

                        Utils.LOG("License #248 ", "Khong tim thay thong tin Xml Certificate");
                    }
                }
                else
                {
                    // Signature failure sets the message, and the shared log call below records
                    // it.
                    message = "Luu ??, Khong tim thay thong tin Xml Certificate";
                }
            }
            catch (Exception ex)
            {
                // Exception text becomes the out message and the method returns false.
                message = ex.Message;
            }
            Utils.LOG("License #248 ", message);
            return false;
        }
        
    }
}
