/*
 * Checks a license delivered as Base64-encoded XML. The XML signature must verify, the signing
 * certificate must match a fixed thumbprint and fixed subject and issuer names, the licensed
 * domain field is checked against the connecting domain, and an optional date range is checked
 * against the current time. SetLicenseKey matches the domain list against the domain recorded for
 * the connection, while SetLicenseKeyForApp accepts only a license whose domain field equals one
 * fixed value and only when no connection domain is recorded. Both return true only at the end of
 * the full success path and report the outcome through the out message, which is also logged.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using PrivoRio.Signatures;
using PrivoRio.Common;
using WebSockets.Server;

namespace WebSocketsCmd.Server
{
    public class LicenseKey
    {
        /// <summary>
        /// Comparison values loaded once when the type is initialised; the thumbprint is compared
        /// after lowercasing, so the stored value must be lowercase.
        /// </summary>
        private static readonly String ISSUER_THUMBPRINT = StringLookup.Get(44786);
        private static readonly String ISSUER_NAME = StringLookup.Get(44870);
        private static readonly String ISSUER_SUB = StringLookup.Get(44930);
        /// <summary>
        /// Marker value meaning the license has no date bounds.
        /// </summary>
        private static readonly String NONE_AUDIT_DATE_VALUE = StringLookup.Get(45004);
        /// <summary>
        /// Ham lay gia tri ben trong no
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static String GetValueByTagName(String data, String tag)
        {
            // A null or empty document or tag name returns null without parsing.
            if (String.IsNullOrEmpty(data) || String.IsNullOrEmpty(tag)) return null;
            XmlDocument doc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the XML are not fetched.
            doc.XmlResolver = null;
            XmlNodeList list;
            String ret = null;
            try
            {
                doc.LoadXml(data);
                list = doc.GetElementsByTagName(tag);
                // Only an exact single match counts: zero or several elements with the tag return
                // null. InnerXml keeps any nested markup and escaped characters as they appear in
                // the XML.
                if (list.Count == 1)
                {
                    ret = list.Item(0).InnerXml;
                }
            }
            catch (Exception e)
            {
                // Malformed XML is logged and null is returned, not thrown.
                Utils.LOG(StringLookup.Get(44262), e.Message);
            }
            return ret;
        }

        /// <summary>
        /// Cast chuoi dang IO_AUDIT_DATE thu 2 thanh kieu DataTime
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static DateTime castToDate(String audit)
        {
            // Takes the text before the first space and splits it on '/' as month, day and year. A
            // non-numeric part throws FormatException and an impossible day or month throws
            // ArgumentOutOfRangeException; callers catch both.
            String[] datas = audit.Split(' ')[0].Split('/');
            int monthIndex = int.Parse(datas[0]);
            int dayIndex = int.Parse(datas[1]);
            int yearIndex = int.Parse(datas[2]);
            return new DateTime(yearIndex, monthIndex, dayIndex);
        }

        /// <summary>
        /// Thiet lap file cau hinh license key
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SetLicenseKey(String xmlLicense, out String message)
        {
            // The message starts empty and stays empty on the early return and when the thumbprint
            // or name checks fail.
            message = "";
            try
            {
                //Get Domain
                String DOMAIN = ConnectionDetails.domainConnect;
                String Domain_Without_HTTP = ConnectionDetails.domainWithoutHttp;
                Utils.LOG(StringLookup.Get(44316), StringLookup.Get(44346) + DOMAIN);
                Utils.LOG(StringLookup.Get(44316), StringLookup.Get(44346) + Domain_Without_HTTP);

                // A missing license or missing connection domain returns false without logging a
                // result.
                if (xmlLicense == null || xmlLicense.Length < 1 || DOMAIN == null || DOMAIN.Length < 1) return false;
                //Chuyen het sang xmlDataLicense
                byte[] xmlDataLicense = Convert.FromBase64String(xmlLicense);
                //Kiem tra chu ky
                if (Xml.Verify(xmlDataLicense))
                {
                    //Lay chung thu
                    X509Certificate2 cert = Xml.GetCertificate(xmlDataLicense);
                    // A verified signature without a readable certificate is reported through the
                    // message below.
                    if (cert != null)
                    {
                        //Kiem tra xem co dung nha phat hang hay khong
                        if (cert.Thumbprint.ToLower().Equals(ISSUER_THUMBPRINT))
                        {
                            //Issuer name
                            String issuerName = cert.GetNameInfo(X509NameType.SimpleName, false);
                            //Subject name
                            String issuerSubName = cert.GetNameInfo(X509NameType.SimpleName, true);
                            // GetNameInfo with false reads the certificate's subject and with true
                            // its issuer, so issuerName holds the subject name and issuerSubName
                            // the issuer name.
                            if (issuerName.Equals(ISSUER_SUB) && issuerSubName.Equals(ISSUER_NAME))
                            {
                                //Tien hanh kiem tra xem la dung duoi domain
                                String fileContent = Encoding.Default.GetString(xmlDataLicense);
                                String domain_name = GetValueByTagName(fileContent, StringLookup.Get(44366));// Tag cua domainName
                                bool isRightDomain = true;
                                // One looked-up value in the domain field accepts any connecting
                                // domain.
                                if (!domain_name.Equals(StringLookup.Get(44394)))
                                {
                                    isRightDomain = false;
                                    // Entries are split on commas without trimming, so a space
                                    // after a comma becomes part of the next entry.
                                    foreach (String item in domain_name.Split(','))
                                    {
                                        // An entry passes if it equals the full domain or the
                                        // domain without its scheme.
                                        if (item.Equals(DOMAIN) || item.Equals(Domain_Without_HTTP))
                                        {
                                            isRightDomain = true;
                                            break;
                                        }
                                        else
                                        {
                                            // Otherwise the text after the last occurrence of the
                                            // entry in the domain must be empty or equal one
                                            // looked-up string; for example, entry "b.c" against a
                                            // domain ending in "a.b.c" leaves an empty remainder
                                            // and passes, so hosts ending in the entry are
                                            // accepted.
                                            if (DOMAIN.Contains(item))
                                            {
                                                int lastIndex = DOMAIN.LastIndexOf(item);
                                                String strresv = DOMAIN.Substring(lastIndex + item.Length, DOMAIN.Length - lastIndex - item.Length);
                                                if (String.IsNullOrEmpty(strresv) || strresv.Equals(StringLookup.Get(44400)))
                                                {
                                                    isRightDomain = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                // Ko dung dia chi domain khai bao trong licensekey
                                if (!isRightDomain)
                                {
                                    message = StringLookup.Get(44406);
                                    Utils.LOG(StringLookup.Get(44462), message);
                                    return false;
                                }
                                //Kiem tra ngay dang ky
                                String valueOfState = GetValueByTagName(fileContent, StringLookup.Get(44508));
                                //Kiem tra ngay het han
                                String valueOfFinal = GetValueByTagName(fileContent, StringLookup.Get(44532));
                                // When either field differs from the marker, both are parsed as
                                // dates and the current time must lie between them.
                                if (!valueOfState.Trim().Equals(NONE_AUDIT_DATE_VALUE) || !valueOfFinal.Trim().Equals(NONE_AUDIT_DATE_VALUE))
                                {
                                    //Cast sang kieu DataTime
                                    DateTime stateTime = castToDate(valueOfState);
                                    DateTime finalTime = castToDate(valueOfFinal);
                                    //Kiem tra ngay bat dau cap
                                    if (stateTime > DateTime.Now || finalTime < DateTime.Now)
                                    {
                                        // Reached when the start is in the future or the end is in
                                        // the past.
                                        message = StringLookup.Get(44558);
                                        Utils.LOG(StringLookup.Get(44462), message);
                                        return false;
                                    }
                                }
                                // The only path that returns true.
                                message = StringLookup.Get(44642);
                                Utils.LOG(StringLookup.Get(44462), message);
                                return true;
                            }
                        }
                    }
                    else
                    {
                        message = StringLookup.Get(44684);
                        Utils.LOG(StringLookup.Get(44462), StringLookup.Get(44726));
                    }
                }
                else
                {
                    // A signature that fails to verify is reported with the same message as a
                    // missing certificate.
                    message = StringLookup.Get(44684);
                }
            }
            catch (Exception ex)
            {
                // Bad Base64, unparsable dates and missing fields all end here, with the exception
                // text as the message.
                message = ex.Message;
            }
            // Every false outcome except the early return is logged with the current message.
            Utils.LOG(StringLookup.Get(44462), message);
            return false;
        }

        /// <summary>
        /// Thiet lap file cau hinh license key
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SetLicenseKeyForApp(String xmlLicense, out String message)
        {
            message = "";
            try
            {
                //Get Domain
                String DOMAIN = ConnectionDetails.domainConnect;
                String Domain_Without_HTTP = ConnectionDetails.domainWithoutHttp;

                // Unlike SetLicenseKey, no connection domain is required here.
                if (xmlLicense == null || xmlLicense.Length < 1) return false;
                //Chuyen het sang xmlDataLicense
                byte[] xmlDataLicense = Convert.FromBase64String(xmlLicense);
                //Kiem tra chu ky
                if (Xml.Verify(xmlDataLicense))
                {
                    //Lay chung thu
                    X509Certificate2 cert = Xml.GetCertificate(xmlDataLicense);
                    if (cert != null)
                    {
                        //Kiem tra xem co dung nha phat hang hay khong
                        if (cert.Thumbprint.ToLower().Equals(ISSUER_THUMBPRINT))
                        {
                            //Issuer name
                            String issuerName = cert.GetNameInfo(X509NameType.SimpleName, false);
                            //Subject name
                            String issuerSubName = cert.GetNameInfo(X509NameType.SimpleName, true);
                            if (issuerName.Equals(ISSUER_SUB) && issuerSubName.Equals(ISSUER_NAME))
                            {
                                //Tien hanh kiem tra xem la dung duoi domain
                                String fileContent = Encoding.Default.GetString(xmlDataLicense);
                                string domain_name = GetValueByTagName(fileContent, StringLookup.Get(44366));// Tag cua domainName
                                bool isRightDomain = true;
                                // Accepted only when the domain field equals one looked-up value
                                // and no connection domain is recorded; a license issued for a web
                                // domain is therefore refused.
                                if (!domain_name.Equals(StringLookup.Get(44776)) || DOMAIN != null)
                                {
                                    isRightDomain = false;
                                }
                                // Ko dung dia chi domain khai bao trong licensekey
                                if (!isRightDomain)
                                {
                                    message = StringLookup.Get(44406);
                                    Utils.LOG(StringLookup.Get(44462), message);
                                    return false;
                                }
                                //Kiem tra ngay dang ky
                                String valueOfState = GetValueByTagName(fileContent, StringLookup.Get(44508));
                                //Kiem tra ngay het han
                                String valueOfFinal = GetValueByTagName(fileContent, StringLookup.Get(44532));
                                // The same date-window rule as in SetLicenseKey applies.
                                if (!valueOfState.Trim().Equals(NONE_AUDIT_DATE_VALUE) || !valueOfFinal.Trim().Equals(NONE_AUDIT_DATE_VALUE))
                                {
                                    //Cast sang kieu DataTime
                                    DateTime stateTime = castToDate(valueOfState);
                                    DateTime finalTime = castToDate(valueOfFinal);
                                    //Kiem tra ngay bat dau cap
                                    if (stateTime > DateTime.Now || finalTime < DateTime.Now)
                                    {
                                        message = StringLookup.Get(44558);
                                        Utils.LOG(StringLookup.Get(44462), message);
                                        return false;
                                    }
                                }
                                // The only path that returns true.
                                message = StringLookup.Get(44642);
                                Utils.LOG(StringLookup.Get(44462), message);
                                return true;
                            }
                        }
                    }
                    else
                    {
                        message = StringLookup.Get(44684);
                        Utils.LOG(StringLookup.Get(44462), StringLookup.Get(44726));
                    }
                }
                else
                {
                    message = StringLookup.Get(44684);
                }
            }
            catch (Exception ex)
            {
                // Exceptions become the message, as in SetLicenseKey.
                message = ex.Message;
            }
            // Every false outcome except the early return is logged with the current message.
            Utils.LOG(StringLookup.Get(44462), message);
            return false;
        }
    }
}
