/*
 * Finds X.509 certificates in the current user's personal Windows store, lets the user pick one in
 * a modal dialog, and checks a certificate's validity period and revocation status. The selection
 * methods open the store and can narrow the list to certificates reported by a PKCS#11 token or to
 * keys held by non-Microsoft CSPs. They then return the only candidate or the user's choice, and
 * report the outcome through an out code. The check methods take a certificate by serial number or
 * as base64 DER, find its issuer from the Authority Information Access URL or from a file named in
 * the app settings, and query OCSP or a CRL for a given time. Their int results mix ErrorCode,
 * SignatureError and ValidateStatus values, so a caller must know which enum each method returns.
 * The only state is the per-instance ShowCertListDialog flag and the static folder used for local
 * issuer files.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Ocsp;
using System.Net;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;
using PrivoRio.Token;
using PrivoRio.Common;
using System.Reflection;
using System.Threading;
using System.Diagnostics;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// An instance holds only the dialog flag; all store, token and network access happens inside
    /// each call.
    /// </summary>
    public class CertificateHandle
    {
        /// <summary>
        /// Only LANGUAGE_VI is ever compared against. A language equal to it, ignoring case, gets
        /// the Vietnamese dialog titles, and any other value, LANGUAGE_EN included, gets the
        /// English ones.
        /// </summary>
        public const string LANGUAGE_VI = "vi_vn";
        public const string LANGUAGE_EN = "en_us";

        /// <summary>
        /// This is the roaming application data folder plus "\SignatureCore". _GetIssuerCert looks
        /// for fallback issuer certificate files in its REGISTERS_KEY subfolder.
        /// </summary>
        private static string XML_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\SignatureCore";

        /// <summary>
        /// When true, the picker is shown even if filtering leaves a single certificate. When
        /// false, the default, a lone candidate is returned without a dialog. Only
        /// LoadCertificateFromWindowsStore reads it.
        /// </summary>
        bool _ShowCertListDialog;
        public bool ShowCertListDialog
        {
            get { return _ShowCertListDialog; }
            set { _ShowCertListDialog = value; }
        }

        /// <summary>
        /// This overload uses Vietnamese titles and applies no token or CSP filtering.
        /// </summary>
        public X509Certificate2 LoadCertificateFromWindowsStore()
        {
            return LoadCertificateFromWindowsStore(LANGUAGE_VI);
        }

        public X509Certificate2 LoadCertificateFromWindowsStore(String language)
        {
            return LoadCertificateFromWindowsStore(language, false, false);
        }

        /// <summary>
        /// The code from the full overload is discarded here, so a null result cannot be told apart
        /// as an empty store, a cancel or a store error.
        /// </summary>
        public X509Certificate2 LoadCertificateFromWindowsStore(String language, bool isOnlyFromToken, bool usePkcs11)
        {
            int tmpCode = 0;
            return LoadCertificateFromWindowsStore(out tmpCode, language, isOnlyFromToken, usePkcs11);
        }

        /// <summary>
        /// This overload uses the same defaults as the parameterless one, but passes the result
        /// code out to the caller.
        /// </summary>
        public X509Certificate2 LoadCertificateFromWindowsStore(out int code)
        {
            return LoadCertificateFromWindowsStore(out code, LANGUAGE_VI, false, false);
        }

        /// <summary>
        /// Returns the chosen certificate or null. The code starts at ERR_NUMBER_OK and changes in
        /// only two cases: to ERR_NUMBER_CANCEL when the dialog closes without a choice, and to
        /// ERR_NUMBER_TRANSACTION_FAILED on a CryptographicException. Every other null return (an
        /// empty store, a token that is not ready, or everything filtered out) leaves
        /// ERR_NUMBER_OK.
        /// </summary>
        public X509Certificate2 LoadCertificateFromWindowsStore(out int code, string language, bool isOnlyFromToken, bool usePkcs11)
        {
            code = (int)ErrorCode.ERR_NUMBER_OK;

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                // OpenExistingOnly makes Open throw a CryptographicException instead of creating a
                // missing store. That exception is caught below, and the finally closes the store
                // on every path, early returns included.
                store.Open(OpenFlags.OpenExistingOnly);

                // The filters remove items from this new collection while the loops enumerate
                // store.Certificates, so the enumeration being walked is never modified.
                X509Certificate2Collection certColl = new X509Certificate2Collection(store.Certificates);
                if (certColl.Count > 0)
                {
                    if (isOnlyFromToken)
                    {
                        if (usePkcs11)
                        {
                            // In the token path, only the certificates that the token reports are
                            // kept. If CheckToken fails, null is returned with the code still
                            // ERR_NUMBER_OK.
                            Pkcs11CryptoToken token = new Pkcs11CryptoToken(null);
                            int tokenStatus = token.CheckToken();
                            if (tokenStatus == (int)ErrorCode.ERR_NUMBER_OK)
                            {
                                Utils.LOG(MethodBase.GetCurrentMethod().Name, "File Dll:" + token.curDllName + " Slot:" + token.curSlotID);
                                // If the token returns null or an empty list, the filter is
                                // skipped and every store certificate stays a candidate.
                                List<X509Certificate2> listCert = token.GetObjectCerts(token.curDllName, token.curSlotID); // Get only cert in object
                                if (listCert != null && listCert.Count > 0)
                                {
                                    X509Certificate2Enumerator it = store.Certificates.GetEnumerator();
                                    while (it.MoveNext())
                                    {
                                        X509Certificate2 cert = it.Current;
                                        try
                                        {
                                            // List.Contains uses X509Certificate equality, which
                                            // compares issuer and serial number, so a store
                                            // certificate matches its token copy even though they
                                            // are different objects.
                                            if (!listCert.Contains(cert))
                                            {
                                                certColl.Remove(cert);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            // In the CSP path, a certificate is kept only if its private key is an
                            // RSACryptoServiceProvider from a provider whose name does not contain
                            // "microsoft" in any letter case.
                            X509Certificate2Enumerator it = store.Certificates.GetEnumerator();

                            while (it.MoveNext())
                            {
                                X509Certificate2 cert = it.Current;
                                try
                                {
                                    // Check RSACryptoServiceProvider
                                    RSACryptoServiceProvider rsa = cert.PrivateKey as RSACryptoServiceProvider;
                                    // A certificate with no private key, or with a key of another
                                    // type, gives null here and is dropped.
                                    if (rsa == null)
                                    {
                                        certColl.Remove(cert);
                                        continue;
                                    }
                                    if (!String.IsNullOrEmpty(rsa.CspKeyContainerInfo.ProviderName) && rsa.CspKeyContainerInfo.ProviderName.ToLower().Contains("microsoft"))
                                    {
                                        certColl.Remove(cert);
                                    }
                                }
                                catch (Exception exx) // Certificate without private key
                                {
                                    // Only this one exception message causes removal. Any other
                                    // exception leaves the certificate in the list after its
                                    // message is written to the console.
                                    if (exx.Message.Contains("does not support encryption with the specified padding"))
                                    {
                                        certColl.Remove(cert);
                                    }
                                    Console.WriteLine(exx.Message);
                                }
                            }
                        }
                        // If the filters removed every certificate, the method returns null with
                        // code ERR_NUMBER_OK and shows no dialog.
                        if (certColl.Count == 0) return null;
                    }
                    // If there is only 1 certificate then return this cert
                    if (!ShowCertListDialog && certColl.Count == 1)
                    {
                        return certColl[0];
                    }

                    // The helper thread waits 500 ms and then passes this process to
                    // ProcessManager.SetProcessAlwaysTop, so the call runs while this thread is
                    // blocked in the modal dialog opened just below. Because it is marked
                    // background, it does not keep the process alive.
                    Process currentProcess = Process.GetCurrentProcess();
                    Thread thread = new Thread(delegate ()
                    {
                        Thread.CurrentThread.IsBackground = true;
                        Thread.Sleep(500);
                        ProcessManager.SetProcessAlwaysTop(currentProcess);
                    });
                    thread.Start();

                    X509Certificate2Collection selection = null;

                    // language.ToLower() throws on a null language. That exception is not a
                    // CryptographicException, so it passes the catch and reaches the caller after
                    // the finally has closed the store.
                    if (language.ToLower().Equals(LANGUAGE_VI))
                    {
                        selection = X509Certificate2UI.SelectFromCollection(certColl, "Chứng thư số", "Danh sách chứng thư số", X509SelectionFlag.SingleSelection);
                    }
                    else
                    {
                        selection = X509Certificate2UI.SelectFromCollection(certColl, "Certificate", "List of certificate", X509SelectionFlag.SingleSelection);
                    }
                    // With SingleSelection the result holds one item when the user confirms, and
                    // is empty when the user cancels or closes the dialog.
                    if (selection.Count == 1)
                    {
                        return selection[0];
                    }
                    else
                    {
                        code = (int)ErrorCode.ERR_NUMBER_CANCEL;
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (CryptographicException e)
            {
                // A store error is logged and the code is set, then control falls through to the
                // final return null.
                Utils.LOG(MethodBase.GetCurrentMethod().Name, e.Message);
                code = (int)ErrorCode.ERR_NUMBER_TRANSACTION_FAILED;
            }
            finally
            {
                store.Close();
            }
            return null;
        }
        /// <summary>
        /// Reads certificate objects straight from the PKCS#11 token without looking at the Windows
        /// store. Returns null when CheckToken fails, and sets code to ERR_NUMBER_OK in every case,
        /// so only the null tells a failure apart.
        /// </summary>
        public List<X509Certificate2> LoadCertificateFromPkcs11Store(out int code, string language)
        {
            Pkcs11CryptoToken token = new Pkcs11CryptoToken(null);
            code = (int)ErrorCode.ERR_NUMBER_OK;
            if (token.CheckToken() == (int)ErrorCode.ERR_NUMBER_OK)
            {
                Utils.LOG(MethodBase.GetCurrentMethod().Name, "File Dll:" + token.curDllName + " Slot:" + token.curSlotID);
                X509Certificate2Collection store = new X509Certificate2Collection();
                return token.GetObjectCerts(token.curDllName, token.curSlotID);
            }
            return null;
        }

        /// <summary>
        /// Resolves a serial number to a store certificate. It falls back to the interactive picker
        /// (Vietnamese titles, no filtering) both when the serial is empty and when nothing
        /// matches, so the caller may get a different certificate from the one asked for, or null
        /// on cancel.
        /// </summary>
        public X509Certificate2 GetCertificate(String serialNumber)
        {
            if (String.IsNullOrEmpty(serialNumber))
            {
                return LoadCertificateFromWindowsStore();
            }

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // Open is not inside any try here, so a store that cannot be opened throws to the
            // caller.
            store.Open(OpenFlags.ReadOnly);

            // The serial is lower-cased before the search. validOnly is false, so expired or
            // untrusted certificates also match. When several certificates match, the first is
            // returned.
            X509Certificate2Collection store_collection = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber.ToLower(), false);
            store.Close();

            if (store_collection.Count == 0)
            {
                Utils.LOG(MethodBase.GetCurrentMethod().Name, "Can not find certificate");
                return LoadCertificateFromWindowsStore();
            }
            else
            {
                return store_collection[0];
            }
        }

        public X509Certificate2 GetCertificate(String serialNumber, out int code)
        {
            return GetCertificate(serialNumber, out code, LANGUAGE_VI, false, false);
        }

        /// <summary>
        /// Does the same lookup as the one-argument overload, but the picker fallback uses the
        /// caller's language and filter flags and passes its code out. A direct match leaves the
        /// code at ERR_NUMBER_OK.
        /// </summary>
        public X509Certificate2 GetCertificate(String serialNumber, out int code, string language, bool isOnlyFromToken, bool usePkcs11)
        {
            code = (int)ErrorCode.ERR_NUMBER_OK;

            if (String.IsNullOrEmpty(serialNumber))
            {
                return LoadCertificateFromWindowsStore(out code, language, isOnlyFromToken, usePkcs11);
            }

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection store_collection = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber.ToLower(), false);
            store.Close();

            if (store_collection.Count == 0)
            {
                Utils.LOG(MethodBase.GetCurrentMethod().Name, "Can not find certificate");
                return LoadCertificateFromWindowsStore(out code, language, isOnlyFromToken, usePkcs11);
            }
            else
            {
                return store_collection[0];
            }
        }

        /// <summary>
        /// Shows only the store certificates whose serial appears in serialList and returns the
        /// user's pick. Null with ERR_NUMBER_OK means an empty list, no matches or a logged
        /// CryptographicException. ERR_NUMBER_CANCEL means both dialogs were dismissed.
        /// </summary>
        public X509Certificate2 GetCertificate(List<String> serialList, out int code, string language)
        {
            code = (int)ErrorCode.ERR_NUMBER_OK;

            if (serialList == null || serialList.Count == 0)
            {
                return null;
            }

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                // Here the removals below act on store.Certificates itself rather than on a new
                // collection built from it.
                X509Certificate2Collection certColl = store.Certificates;
                X509Certificate2Collection badColl = new X509Certificate2Collection();
                X509Certificate2Enumerator it = certColl.GetEnumerator();

                while (it.MoveNext())
                {
                    X509Certificate2 cert = it.Current;
                    string serialNumber = cert.GetSerialNumberString();
                    // GetSerialNumberString gives hex digits, and a list entry matches only if it
                    // equals that text fully lower-cased or fully upper-cased. For serial "0A1B",
                    // the entries "0a1b" and "0A1B" match, but "0a1B" does not.
                    if (!serialList.Contains(serialNumber.ToLower()) && !serialList.Contains(serialNumber.ToUpper()))
                    {
                        badColl.Add(cert);
                    }
                }

                // Removal happens in a second pass over badColl, so certColl is not changed while
                // its own enumerator is walking it.
                it = badColl.GetEnumerator();
                while (it.MoveNext())
                {
                    X509Certificate2 cert = it.Current;
                    certColl.Remove(cert);
                }

                if (certColl.Count > 0)
                {
                    // This is the same 500 ms helper that calls SetProcessAlwaysTop while the
                    // modal dialog below is open.
                    Process currentProcess = Process.GetCurrentProcess();
                    Thread thread = new Thread(delegate ()
                    {
                        Thread.CurrentThread.IsBackground = true;
                        Thread.Sleep(500);
                        ProcessManager.SetProcessAlwaysTop(currentProcess);
                    });
                    thread.Start();

                    X509Certificate2Collection selection = null;

                    if (language.ToLower().Equals(LANGUAGE_VI))
                    {
                        selection = X509Certificate2UI.SelectFromCollection(certColl, "Chứng thư số", "Danh sách chứng thư số", X509SelectionFlag.SingleSelection);
                    }
                    else
                    {
                        selection = X509Certificate2UI.SelectFromCollection(certColl, "Certificate", "List of certificate", X509SelectionFlag.SingleSelection);
                    }

                    // Unlike LoadCertificateFromWindowsStore, this method shows the dialog even
                    // for a single match and never reads ShowCertListDialog.
                    if (selection.Count == 1)
                    {
                        return selection[0];
                    }
                    else
                    {
                        // If the single-select dialog is dismissed, a second, multi-select dialog
                        // opens over the same list, and only the first item of that selection is
                        // returned.
                        if (language.ToLower().Equals(LANGUAGE_VI))
                        {
                            selection = X509Certificate2UI.SelectFromCollection(certColl, "Chứng thư số", "Danh sách chứng thư số", X509SelectionFlag.MultiSelection);
                        }
                        else
                        {
                            selection = X509Certificate2UI.SelectFromCollection(certColl, "Certificate", "List of certificate", X509SelectionFlag.MultiSelection);
                        }
                        if (selection.Count > 0)
                        {
                            return selection[0];
                        }
                        code = (int)ErrorCode.ERR_NUMBER_CANCEL;
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (CryptographicException e)
            {
                Console.WriteLine(e.Message);
                Utils.LOG(MethodBase.GetCurrentMethod().Name, e.Message);
            }
            finally
            {
                store.Close();
            }
            return null;
        }

        /// <summary>
        /// A plain lookup with no dialog: it returns null for an empty serial or when the store has
        /// no match, and otherwise the first match. Open is not guarded, so store errors reach the
        /// caller.
        /// </summary>
        public X509Certificate2 GetCertificateBySerial(String serialNumber)
        {
            if (String.IsNullOrEmpty(serialNumber))
            {
                return null;
            }

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection store_collection = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber.ToLower(), false);
            store.Close();

            if (store_collection.Count == 0)
            {
                Utils.LOG("GetCertificateBySerial", "Can not find certificate");
                return null;
            }

            return store_collection[0];
        }

        /// <summary>
        /// Lets the user pick a certificate and returns its details as a JSON-serialized
        /// CertificateInfo. An empty string means no certificate was chosen or something threw.
        /// </summary>
        public string GetCertInfo(String language, bool isOnlyFromToken, bool isUsePkcs11)
        {
            try
            {
                X509Certificate2 x509Cert = LoadCertificateFromWindowsStore(language, isOnlyFromToken, isUsePkcs11);
                if (x509Cert == null)
                {
                    return "";
                }
                String serial = x509Cert.GetSerialNumberString();
                string subjectName = x509Cert.GetNameInfo(X509NameType.SimpleName, false);
                string issuerName = x509Cert.GetNameInfo(X509NameType.SimpleName, true);
                // The validity dates use the same "dd/MM/yyyy HH:mm:ss" layout that
                // ConverStringToDate parses, so they can be passed back as timeCheck values.
                string validTo = x509Cert.NotAfter.ToString("dd/MM/yyyy HH:mm:ss");
                string validFrom = x509Cert.NotBefore.ToString("dd/MM/yyyy HH:mm:ss");
                // X509ContentType.Cert exports only the DER certificate, never the private key.
                // This base64 text is the form the *Base64 check methods accept.
                string certBase64 = Convert.ToBase64String(x509Cert.Export(X509ContentType.Cert));

                if (serial == null || certBase64 == null)
                {
                    return "";
                }

                string taxNumber = GetTaxNumber(x509Cert);
                CertificateInfo certInfo = new CertificateInfo(serial, certBase64, subjectName, issuerName, validFrom, validTo, taxNumber);

                return JsonConvert.SerializeObject(certInfo);
            }
            catch (Exception e1)
            {
                Utils.LOG("GetListCertificate", e1.Message);
            }
            return "";
        }

        /// <summary>
        /// Reads the value after "MST:" from the subject's distinguished name, or returns "" if
        /// there is none. The name is split on commas, and for each part containing "MST:" the text
        /// between its first and second colon is taken and trimmed; the last such part wins. For
        /// "CN=Name, UID=MST:12345, C=VN", the part " UID=MST:12345" splits into " UID=MST" and
        /// "12345", giving "12345". Any exception, such as a null certificate, is logged and "" is
        /// returned.
        /// </summary>
        public string GetTaxNumber(X509Certificate2 x509Cert)
        {
            string taxNumber = "";
            try
            {
                string subjectName = x509Cert.SubjectName.Name;
                if (subjectName.Contains("MST:"))
                {
                    string[] strCertInfo = subjectName.Split(',');
                    foreach (string s in strCertInfo)
                    {
                        if (s.Contains("MST:"))
                        {
                            taxNumber = s.Split(':')[1].Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("GetTaxNumber", ex.Message);
            }
            return taxNumber;
        }

        /// <summary>
        /// This default overload uses Vietnamese titles and applies no token or CSP filtering.
        /// </summary>
        public string GetCertInfo()
        {
            return GetCertInfo(LANGUAGE_VI, false, false);
        }

        /// <summary>
        /// Returns GOOD, REVOKED or UNKNOWN for the subject at timeCheck. UNKNOWN covers a null
        /// subject, a missing OCSP URL and every exception, including a null issuer, a network
        /// error or a malformed response.
        /// </summary>
        private static OcspCertStatus _CheckValidOcsp(X509Certificate2 subjectX509, X509Certificate2 issuerX509, string ocspUrl, string timeCheck)
        {
            if (subjectX509 == null)
            {
                Utils.LOG("_CheckValidOcsp", "subjectX509");
                return OcspCertStatus.UNKNOWN;
            }
            try
            {
                string url = null;
                if (String.IsNullOrEmpty(ocspUrl))
                {
                    // When the caller gives no URL, the first OCSP entry in the subject's
                    // Authority Information Access extension is used, and any further entries are
                    // ignored.
                    List<string> lst = CertExtention.GetAuthorityInformationAccessOcspUrl(subjectX509);
                    if (lst.Count == 0)
                    {
                        Utils.LOG("_CheckValidOcsp", "Can not find OCSP URL");
                        return OcspCertStatus.UNKNOWN;
                    }
                    url = lst[0];
                }
                else
                {
                    url = ocspUrl;
                }

                X509CertificateParser certParser = new X509CertificateParser();
                // Both certificates are re-parsed from their raw DER into BouncyCastle objects,
                // which is the form the OCSP request and response calls take.
                Org.BouncyCastle.X509.X509Certificate bouncySubjectX509 = certParser.ReadCertificate(subjectX509.GetRawCertData());
                Org.BouncyCastle.X509.X509Certificate bouncyIssuerX509 = certParser.ReadCertificate(issuerX509.GetRawCertData());

                // The request identifies the certificate by its issuer and the subject's serial
                // number. It is posted with the OCSP request and response media types, and the
                // response is checked against both certificates and timeCheck.
                OcspReq ocspReq = OcspClient.GenerateOcspRequest(bouncyIssuerX509, bouncySubjectX509.SerialNumber);
                byte[] _byteRespone = OcspClient.PostData(url, ocspReq.GetEncoded(), "application/ocsp-request", "application/ocsp-response");
                return OcspClient.ProcessOcspResponse(bouncySubjectX509, bouncyIssuerX509, _byteRespone, timeCheck);
            }
            catch (Exception e1)
            {
                Utils.LOG("_CheckValidOcsp", e1.Message);
            }
            return OcspCertStatus.UNKNOWN;
        }

        /// <summary>
        /// The steps run in order: serial, store lookup, issuer, then OCSP, and the first step that
        /// fails decides the code. The OCSP status maps to the matching FILE_SIGN_OCSP_STATUS
        /// value, and anything other than GOOD or REVOKED becomes UNKNOWN.
        /// </summary>
        public int CheckOCSP(string serialNumber, string timeCheck, string ocspUrl)
        {
            if (String.IsNullOrEmpty(serialNumber))
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 subjectX509 = GetCertificateBySerial(serialNumber);

            if (subjectX509 == null)
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 issuerX509 = _GetIssuerCert(subjectX509);

            if (issuerX509 == null)
            {
                return (int)SignatureError.FILE_SIGN_ISSUER_CERT_NULL;
            }

            switch (_CheckValidOcsp(subjectX509, issuerX509, ocspUrl, timeCheck))
            {
                case OcspCertStatus.GOOD:
                    return (int)SignatureError.FILE_SIGN_OCSP_STATUS_GOOD;
                case OcspCertStatus.REVOKED:
                    return (int)SignatureError.FILE_SIGN_OCSP_STATUS_REVOKED;
                default:
                    return (int)SignatureError.FILE_SIGN_OCSP_STATUS_UNKNOWN;
            }
        }

        /// <summary>
        /// Works like CheckOCSP but takes the certificate as base64 DER instead of looking it up.
        /// Invalid base64 or certificate bytes make the decoder or the constructor throw outside
        /// any try, so the exception reaches the caller.
        /// </summary>
        public int CheckOCSPBase64(string certBase64, string timeCheck, string ocspUrl)
        {
            if (String.IsNullOrEmpty(certBase64))
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 subjectX509 = new X509Certificate2(Convert.FromBase64String(certBase64));
            if (subjectX509 == null)
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 issuerX509 = _GetIssuerCert(subjectX509);

            if (issuerX509 == null)
            {
                return (int)SignatureError.FILE_SIGN_ISSUER_CERT_NULL;
            }


            switch (_CheckValidOcsp(subjectX509, issuerX509, ocspUrl, timeCheck))
            {
                case OcspCertStatus.GOOD:
                    return (int)SignatureError.FILE_SIGN_OCSP_STATUS_GOOD;
                case OcspCertStatus.REVOKED:
                    return (int)SignatureError.FILE_SIGN_OCSP_STATUS_REVOKED;
                default:
                    return (int)SignatureError.FILE_SIGN_OCSP_STATUS_UNKNOWN;
            }
        }

        /// <summary>
        /// Finds the issuer certificate. With no AIA issuer URL, the issuer's simple name with
        /// every " CA" removed becomes the appSettings key for a file in XML_PATH\REGISTERS_KEY;
        /// for an issuer named "Example CA" the key is "Example". Otherwise the first URL is
        /// downloaded, and the certificate is accepted only through a chain build. Returns null
        /// when no file exists, when the chain fails, or on any exception, which is logged.
        /// </summary>
        private X509Certificate2 _GetIssuerCert(X509Certificate2 subjectX509)
        {
            try
            {
                List<string> lstIssuerCert = CertExtention.GetAuthorityInformationAccessIssuerCertUrl(subjectX509);

                X509CertificateParser certParser = new X509CertificateParser();

                string folderPath = XML_PATH;

                if (lstIssuerCert.Count == 0)
                {
                    string cName = subjectX509.GetNameInfo(X509NameType.SimpleName, true);
                    cName = cName.Replace(" CA", "");

                    // A missing key gives null, so the path ends at the folder itself, File.Exists
                    // is false and the method reaches its final return null.
                    string certFile = ConfigurationManager.AppSettings[cName];

                    string filePath = folderPath + @"\REGISTERS_KEY\" + certFile;

                    if (File.Exists(filePath))
                    {
                        return new X509Certificate2(filePath);
                    }
                }
                else
                {
                    string url = lstIssuerCert[0];
                    // The download is synchronous and blocks the caller. A network failure throws
                    // and is caught below, which gives null.
                    WebClient client = new WebClient();
                    byte[] issuerCertData = client.DownloadData(new Uri(url));
                    client.Dispose();

                    if (issuerCertData == null)
                    {
                        string cName = subjectX509.GetNameInfo(X509NameType.SimpleName, true);
                        cName = cName.Replace(" CA", "");
                        string certFile = ConfigurationManager.AppSettings[cName];
                        string filePath = folderPath + @"\REGISTERS_KEY\" + certFile;
                        if (File.Exists(filePath))
                        {
                            return new X509Certificate2(filePath);
                        }
                        return null;
                    }
                    // the downloaded issuer counts only where it chains the subject to a trusted root (validity time is checked apart)
                    X509Chain chain = new X509Chain();
                    // Revocation is not consulted while building, so a revoked issuer still
                    // produces a chain. Revocation is left to the OCSP and CRL callers.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                    chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(issuerCertData));
                    // Element 0 is the subject, and element 1 is whatever certificate the chain
                    // engine placed directly above it, which may come from ExtraStore or from the
                    // system stores. A chain with a single element makes index 1 throw, which is
                    // caught and gives null.
                    return chain.Build(subjectX509) ? chain.ChainElements[1].Certificate : null;
                }
            }
            catch (Exception e1)
            {
                Utils.LOG("_GetIssuerCert", e1.Message);
            }
            return null;
        }

        /// <summary>
        /// Compares the parsed time with the certificate's NotBefore and NotAfter, and both bounds
        /// count as valid: a time equal to either bound gives GOOD. An empty or unparsable dateTime
        /// becomes the current local time through ConverStringToDate. A null certificate throws
        /// ArgumentNullException, which the ValidateCertificate methods turn into
        /// FILE_SIGN_CERT_NULL.
        /// </summary>
        public ValidateStatus CheckValidTime(X509Certificate2 x509Cert, string dateTime)
        {
            if (x509Cert == null)
            {
                throw new ArgumentNullException("subjectX509");
            }

            DateTime validDate = x509Cert.NotAfter;
            DateTime startDate = x509Cert.NotBefore;

            DateTime actionSignature = ConverStringToDate(dateTime);

            if (actionSignature < startDate)
            {
                return ValidateStatus.NOT_YET_VALID;
            }

            if (actionSignature > validDate)
            {
                return ValidateStatus.EXPIRED;
            }

            return ValidateStatus.GOOD;
        }

        /// <summary>
        /// Returns a SignatureError code when the certificate cannot be found, and otherwise a
        /// ValidateStatus value cast to int.
        /// </summary>
        public int CheckValidTime(string serialNumber, string timeCheck)
        {
            if (String.IsNullOrEmpty(serialNumber))
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 x509Cert = GetCertificateBySerial(serialNumber);

            if (x509Cert == null)
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            return (int)CheckValidTime(x509Cert, timeCheck);
        }

        /// <summary>
        /// This is the base64 variant; decoding errors are not caught and reach the caller.
        /// </summary>
        public int CheckValidTimeBase64(string certBase64, string timeCheck)
        {
            if (String.IsNullOrEmpty(certBase64))
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 x509Cert = new X509Certificate2(Convert.FromBase64String(certBase64));
            if (x509Cert == null)
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            return (int)CheckValidTime(x509Cert, timeCheck);
        }

        /// <summary>
        /// Resolves the subject and issuer the same way CheckOCSP does, then asks CrlClient. A
        /// non-empty crlBase64 takes precedence: its decoded bytes are used and crlUrl is ignored.
        /// Otherwise crlUrl is passed. The result is a ValidateStatus cast to int.
        /// </summary>
        public int CheckCRL(string serialNumber, string timeCheck, string crlUrl, String crlBase64)
        {
            if (String.IsNullOrEmpty(serialNumber))
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 subjectX509 = GetCertificateBySerial(serialNumber);

            if (subjectX509 == null)
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 issuerX509 = _GetIssuerCert(subjectX509);

            if (issuerX509 == null)
            {
                return (int)SignatureError.FILE_SIGN_ISSUER_CERT_NULL;
            }

            CrlClient crlClient = new CrlClient();
            ValidateStatus result = ValidateStatus.UNKNOW;

            if (String.IsNullOrEmpty(crlBase64))
            {
                result = crlClient.CheckCRL(subjectX509, issuerX509, timeCheck, crlUrl);
            }
            else
            {
                result = crlClient.CheckCRL(subjectX509, issuerX509, timeCheck, Convert.FromBase64String(crlBase64));

            }

            return (int)result;
        }

        /// <summary>
        /// This is the base64 variant of CheckCRL; decoding errors of either argument reach the
        /// caller.
        /// </summary>
        public int CheckCRLBase64(string certBase64, string timeCheck, string crlUrl, string crlBase64)
        {
            if (String.IsNullOrEmpty(certBase64))
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 subjectX509 = new X509Certificate2(Convert.FromBase64String(certBase64));
            if (subjectX509 == null)
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 issuerX509 = _GetIssuerCert(subjectX509);

            if (issuerX509 == null)
            {
                return (int)SignatureError.FILE_SIGN_ISSUER_CERT_NULL;
            }

            CrlClient crlClient = new CrlClient();
            ValidateStatus result = ValidateStatus.UNKNOW;

            if (String.IsNullOrEmpty(crlBase64))
            {
                result = crlClient.CheckCRL(subjectX509, issuerX509, timeCheck, crlUrl);
            }
            else
            {
                result = crlClient.CheckCRL(subjectX509, issuerX509, timeCheck, Convert.FromBase64String(crlBase64));

            }

            return (int)result;
        }

        /// <summary>
        /// Runs the checks in order (validity time, issuer lookup, then OCSP), and the first step
        /// that is not GOOD decides the result. An OCSP UNKNOWN becomes CAN_NOT_CHECK_REVOCATION
        /// instead of a verdict on the certificate.
        /// </summary>
        private ValidateStatus _ValidateCertificate(X509Certificate2 cert, string dateTime, string ocspUrl, string crlUrl)
        {
            ValidateStatus result = CheckValidTime(cert, dateTime);

            if (result != ValidateStatus.GOOD)
            {
                return result;
            }

            X509Certificate2 issuersCert = _GetIssuerCert(cert);

            if (issuersCert == null)
            {
                return ValidateStatus.NOT_FOUND_ISSUER_CERT;
            }

            switch (_CheckValidOcsp(cert, issuersCert, ocspUrl, dateTime))
            {
                case OcspCertStatus.GOOD:
                    return ValidateStatus.GOOD;
                case OcspCertStatus.REVOKED:
                    return ValidateStatus.REVOKED;
                default:
                    return ValidateStatus.CAN_NOT_CHECK_REVOCATION;
            }
        }

        /// <summary>
        /// Validates by serial number. Returns FILE_SIGN_CERT_NULL when the serial is empty or not
        /// in the store, and otherwise the ValidateStatus from _ValidateCertificate as an int.
        /// </summary>
        public int ValidateCertificate(string serialNumber, string dateTime, string ocspUrl, string crlUrl)
        {
            if (String.IsNullOrEmpty(serialNumber))
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 x509Cert = GetCertificateBySerial(serialNumber);

            if (x509Cert == null)
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }
            try
            {
                return (int)_ValidateCertificate(x509Cert, dateTime, ocspUrl, crlUrl);
            }
            catch (ArgumentNullException e)
            {
                Utils.LOG("ValidateCertificate", e.Message);
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }
        }

        /// <summary>
        /// This overload passes null as crlUrl.
        /// </summary>
        public int ValidateCertificate(string serialNumber, string dateTime, string ocspUrl)
        {
            return ValidateCertificate(serialNumber, dateTime, ocspUrl, null);
        }

        /// <summary>
        /// This is the base64 variant. The try wraps only the validation, so decoding errors reach
        /// the caller.
        /// </summary>
        public int ValidateCertificateBase64(string certBase64, string dateTime, string ocspUrl, string crlUrl)
        {
            if (String.IsNullOrEmpty(certBase64))
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }

            X509Certificate2 x509Cert = new X509Certificate2(Convert.FromBase64String(certBase64));
            if (x509Cert == null)
            {
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }
            try
            {
                return (int)_ValidateCertificate(x509Cert, dateTime, ocspUrl, crlUrl);
            }
            catch (ArgumentNullException e)
            {
                Utils.LOG("ValidateCertificate", e.Message);
                return (int)SignatureError.FILE_SIGN_CERT_NULL;
            }
        }

        public int ValidateCertificateBase64(string certBase64, string dateTime, string ocspUrl)
        {
            return ValidateCertificateBase64(certBase64, dateTime, ocspUrl, null);
        }

        /// <summary>
        /// Parses "d/M/y h:m:s": exactly one space, three '/' parts and three ':' parts, each read
        /// with int.Parse, built as local time. Any other input returns DateTime.Now instead, so a
        /// check uses the current time. That covers empty text, extra spaces, wrong part counts,
        /// non-numbers and out-of-range values such as month 13. Only parse and range errors are
        /// logged. A two-digit year is taken literally.
        /// </summary>
        public static DateTime ConverStringToDate(string source)
        {
            try
            {
                if (!String.IsNullOrEmpty(source))
                {
                    string[] strSplite = source.Split(' ');
                    if (strSplite.Length == 2)
                    {
                        string[] arrayDate = strSplite[0].Split('/');
                        string[] arrayTime = strSplite[1].Split(':');
                        if (arrayDate.Length == 3 && arrayTime.Length == 3)
                        {
                            int day = int.Parse(arrayDate[0]);
                            int month = int.Parse(arrayDate[1]);
                            int year = int.Parse(arrayDate[2]);
                            int hour = int.Parse(arrayTime[0]);
                            int minute = int.Parse(arrayTime[1]);
                            int second = int.Parse(arrayTime[2]);

                            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("ConverStringToDate", ex.Message);
            }
            return DateTime.Now; // Current system
        }

        /// <summary>
        /// Clear PIN cache.
        /// </summary>
        public bool ClearPINCache(X509Certificate2 cert)
        {
            // Returns false for a null certificate, for one without a private key, or when the key
            // is not an RSACryptoServiceProvider (the cast throws and is logged). Otherwise it
            // returns the result of the static overload.
            try
            {
                if (cert == null) return false;

                if (cert.HasPrivateKey)
                {
                    RSACryptoServiceProvider rsaTmp = (RSACryptoServiceProvider)cert.PrivateKey;
                    return ClearPINCache(rsaTmp);
                }
            }
            catch (Exception e)
            {
                Utils.LOG("ClearPINCache", e.Message);
            }
            return false;
        }

        /// <summary>
        /// Clear PIN cache.
        /// </summary>
        public static bool ClearPINCache(RSACryptoServiceProvider key)
        {
            // Opens the key's CSP container with the same container name, provider and type, then
            // sets the key-exchange PIN and the signature PIN to null. The && chain
            // short-circuits: a failed acquire skips both sets, and a failed first set skips the
            // second. The result is true only when all three calls succeed. A null key throws at
            // the first log line, which gives false.
            bool bResult = false;
            try
            {
                IntPtr hProv = IntPtr.Zero;

                Utils.LOG("ClearPINCache", key.CspKeyContainerInfo.KeyContainerName);
                Utils.LOG("ClearPINCache", key.CspKeyContainerInfo.ProviderName);
                Utils.LOG("ClearPINCache", key.CspKeyContainerInfo.ProviderType.ToString());

                if (Crypto.CryptAcquireContext(ref hProv, key.CspKeyContainerInfo.KeyContainerName, key.CspKeyContainerInfo.ProviderName, (uint)key.CspKeyContainerInfo.ProviderType, 0) &&
                Crypto.CryptSetProvParam(hProv, Crypto.PP_KEYEXCHANGE_PIN, null, 0) &&
                Crypto.CryptSetProvParam(hProv, Crypto.PP_SIGNATURE_PIN, null, 0))
                {
                    Utils.LOG("ClearPINCache", "Clear PIN cache successfully");

                    // In the success branch the handle is released and then zeroed, so the check
                    // after the branch does not release it a second time. That later check covers
                    // the case where acquire succeeded but a set failed.
                    if (hProv != IntPtr.Zero)
                    {
                        Crypto.CryptReleaseContext(hProv, 0);
                        hProv = IntPtr.Zero;
                    }

                    bResult = true;
                }
                if (hProv != IntPtr.Zero)
                {
                    Crypto.CryptReleaseContext(hProv, 0);
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("ClearPINCache", ex.Message);
            }
            return bResult;
        }

        /// <summary>
        /// Starts a foreground thread that shows the certificate viewer and returns ERR_NUMBER_OK
        /// at once, without waiting for the viewer to close; that thread keeps the process alive
        /// while the viewer is open. Empty input, bad base64 or unreadable certificate bytes give
        /// ERR_NUMBER_TRANSACTION_FAILED. Exceptions raised later on the viewer thread are outside
        /// this try.
        /// </summary>
        public static int ShowCertificateViewer(String certBase64)
        {
            try
            {
                if (!String.IsNullOrEmpty(certBase64))
                {

                    X509Certificate2 x509Cert = new X509Certificate2(Convert.FromBase64String(certBase64));

                    if (x509Cert != null)
                    {
                        Thread viewerThread = new Thread(delegate ()
                        {
                            // Always show in front of others windows
                            Process currentProcess = Process.GetCurrentProcess();
                            // Unlike the selection helpers, this helper thread is not marked
                            // background. After 500 ms it calls SetProcessAlwaysTop while
                            // DisplayCertificate is open on the viewer thread.
                            Thread thread = new Thread(delegate ()
                            {
                                Thread.Sleep(500);
                                ProcessManager.SetProcessAlwaysTop(currentProcess);
                            });
                            thread.Start();
                            X509Certificate2UI.DisplayCertificate(x509Cert);
                        });
                        viewerThread.Start();
                        return (int)ErrorCode.ERR_NUMBER_OK;
                    }
                }
            }
            catch (Exception e1)
            {
                Utils.LOG("ShowCertificateViewer", e1.Message);
            }
            return (int)ErrorCode.ERR_NUMBER_TRANSACTION_FAILED;
        }
    }
}
