// Issue 7: part 002 (InternetExplorerModule). Jobs 1-2 through the example host (mono ExampleHost.exe, requests on stdin);
// job 3 calls 002's DocumentSigner directly, behind the licence gate, as Main.Handle calls it.
extern alias IE;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoRio.Signatures;
using Xunit;
using DocumentSigner = IE::WebSocketsCmd.Server.DocumentSigner;

namespace Security.Tests
{
    public class InternetExplorerHostTests
    {
        /// <summary>
        /// CodeBase rather than Location: under shadow copying Location names the copy, not the
        /// folder that holds ExampleHost.exe.
        /// </summary>
        private static readonly string HostDir = Path.GetDirectoryName(new Uri(typeof(InternetExplorerHostTests).Assembly.CodeBase).LocalPath);

        // Runs the example host with one request per stdin line and returns the event texts it prints.
        private static string[] Host(params string[] requests)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "ExampleHost.exe")
            {
                WorkingDirectory = HostDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(info);
            foreach (string request in requests) process.StandardInput.WriteLine(request);
            // Closing stdin ends the host's input, so it answers everything and exits.
            process.StandardInput.Close();
            // Reading to the end before WaitForExit keeps a full output pipe from deadlocking both
            // processes.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // RemoveEmptyEntries drops the empty piece after the final newline.
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void CheckPlugin_AndVersion_FromAppSettingsWhenSet()
        {
            // Each answer is "<result>*<callback>"; with no config file, function 11 gives the
            // built-in 1.0.1.0.
            Assert.Equal(new[] { "1*cb", "1.0.1.0*ver" }, Host("{\"functionID\":7,\"funcCallback\":\"cb\",\"args\":[]}", "{\"functionID\":11,\"funcCallback\":\"ver\",\"args\":[]}"));

            // the page's script callback set twice: each answer reaches it once
            ScriptCallback script = new ScriptCallback();
            IE::InternetExplorerModule.Main main = new IE::InternetExplorerModule.Main();
            main.PluginEvents.ScriptCallbackObject = script;
            main.PluginEvents.ScriptCallbackObject = script;
            main.Handle("{\"functionID\":7,\"funcCallback\":\"cb\",\"args\":[]}");
            // A single entry proves the second assignment replaced the callback rather than adding
            // it twice.
            Assert.Equal(new[] { "1*cb" }, script.Texts);

            string config = Path.Combine(HostDir, "ExampleHost.exe.config");
            // This config sets the Version appSetting; the finally deletes it so other runs see
            // the default again.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"Version\" value=\"2.5.0.7\" /></appSettings></configuration>");
            try
            {
                Assert.Equal(new[] { "2.5.0.7*ver" }, Host("{\"functionID\":11,\"funcCallback\":\"ver\",\"args\":[]}"));
            }
            finally
            {
                File.Delete(config);
            }
        }

        [Fact]
        public void SetLicenseKey_OwnLicence_IsRefusedWithTheReason()
        {
            // a licence shaped like the real one (names, tags), signed by a certificate of our own
            using (TestCa ca = new TestCa("NORVOVAN Certification Authority"))
            {
                X509Certificate2 own = ca.Issue("/CN=NORVOVAN SOFTWARE - NORVOVAN CA - TEST SIGN").WithKey;
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<License><DonViDuocCap>*</DonViDuocCap><NgayBatDau>00:00:00</NgayBatDau><NgayKetThuc>00:00:00</NgayKetThuc></License>");
                // The enveloped transform keeps the Signature element out of the digest; KeyInfo
                // carries the certificate so the checker can read which key signed.
                SignedXml signedXml = new SignedXml(doc) { SigningKey = own.PrivateKey, KeyInfo = new KeyInfo() };
                Reference reference = new Reference("");
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(own));
                signedXml.ComputeSignature();
                doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
                // Function 6 takes the licence as base64 of its UTF-8 XML.
                string signed = Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));
                string unsigned = Convert.ToBase64String(Encoding.UTF8.GetBytes("<License><DonViDuocCap>*</DonViDuocCap></License>"));

                string[] answers = Host(
                    "{\"functionID\":6,\"funcCallback\":\"cb\",\"args\":[]}",
                    "{\"functionID\":6,\"funcCallback\":\"cb\",\"args\":[\"" + signed + "\"],\"domain\":\"https://example.org\"}",
                    "{\"functionID\":6,\"funcCallback\":\"cb\",\"args\":[\"" + unsigned + "\"],\"domain\":\"https://example.org\"}",
                    "{\"functionID\":6,\"funcCallback\":\"cb\",\"args\":[\"bm90IHhtbA==\"],\"domain\":\"https://example.org\"}",
                    "{\"functionID\":0,\"funcCallback\":\"cb\",\"args\":[],\"domain\":\"https://example.org\"}");
                Assert.Equal(new[]
                {
                    "{\"code\":-1, \"data\":\"\", \"error\":\"Failed to set license key\"}*cb",
                    "{\"code\":-1, \"data\":\"\", \"error\":\"\"}*cb", // the thumbprint check fails and the code leaves the reason empty
                    "{\"code\":-1, \"data\":\"\", \"error\":\"The license invalid\"}*cb",
                    "{\"code\":-1, \"data\":\"\", \"error\":\"Data at the root level is invalid. Line 1, position 1.\"}*cb",
                    "{\"code\":-1, \"data\":\"\", \"error\":\"License not set for: https://example.org\"}*cb" // the gate is still shut
                }, answers);
            }
        }

        [Fact]
        public void CheckPluginAdvanced_AnswersSignalReturn()
        {
            string[] answers = Host("{\"functionID\":13,\"funcCallback\":\"cb\",\"args\":[]}", "{\"functionID\":13,\"funcCallback\":\"cb\",\"args\":[\"xin chao\"]}");
            // no message: the code's defaultHex; a message: the shipped application certificate cannot load, so the fallback "1"
            Assert.Matches("^SignalReturn:933fcecbe9862af2[0-9a-f]{240}\\*cb$", answers[0]);
            Assert.Equal("SignalReturn:1*cb", answers[1]);
        }

        [Fact]
        public void OtherFunctions_WithoutLicence_AndMalformedJson()
        {
            // Without a licence the domain is echoed, empty when absent. Unparsable JSON and a
            // request with no functionID both answer on getLastError, not on the request's
            // callback.
            Assert.Equal(new[]
            {
                "{\"code\":-1, \"data\":\"\", \"error\":\"License not set for: \"}*cb",
                "{\"code\":-1, \"data\":\"\", \"error\":\"License not set for: http://localhost:8080\"}*sign",
                "{\"code\":-1, \"data\":\"\", \"error\":\"License not set for: *\"}*info",
                "{\"code\":-1, \"data\":\"\", \"error\":\"Can not parse json input\"}*getLastError",
                "{\"code\":-1, \"data\":\"\", \"error\":\"Can not parse json input\"}*getLastError"
            }, Host(
                "{\"functionID\":0,\"funcCallback\":\"cb\",\"args\":[]}",
                "{\"functionID\":1,\"funcCallback\":\"sign\",\"args\":[\"PGEvPg==\"],\"domain\":\"http://localhost:8080\"}",
                "{\"functionID\":39,\"funcCallback\":\"info\",\"args\":[],\"domain\":\"*\"}",
                "{\"functionID\":7,",
                "{\"funcCallback\":\"cb\",\"args\":[]}"));
        }
    }

    // a script function as IE hands it: called through its default member
    [System.Reflection.DefaultMember("Call")]
    public class ScriptCallback
    {
        public readonly List<string> Texts = new List<string>();
        public void Call(string text) { Texts.Add(text); }
    }

    public class InternetExplorerSignerFixture : IDisposable
    {
        public readonly TestCa Ca = new TestCa("IE Test CA");
        public readonly TestLeaf Leaf;

        public InternetExplorerSignerFixture()
        {
            // GetCertInfo's taxNumber is the part of the UID after "MST:", here 0109876543.
            Leaf = Ca.Issue("/CN=Tran Thi B/UID=MST:0109876543");
        }

        public void Dispose() { Ca.Dispose(); }
    }

    /// <summary>
    /// Tests in one collection never run in parallel; all of these replace the user's certificate
    /// store.
    /// </summary>
    [Collection("CertStore")]
    public class InternetExplorerSignerTests : IClassFixture<InternetExplorerSignerFixture>, IDisposable
    {
        private const string Doc = "<Root><Body>b</Body></Root>";
        private readonly InternetExplorerSignerFixture f;
        private readonly DocumentSigner signer = new DocumentSigner();
        private readonly X509Certificate2 cert;
        private readonly string serial;

        public InternetExplorerSignerTests(InternetExplorerSignerFixture fixture)
        {
            f = fixture;
            cert = f.Leaf.WithKey;
            serial = cert.GetSerialNumberString();
            // Every test starts with exactly this one certificate in the store; Dispose empties it
            // again.
            TestCerts.SetUserStore(cert);
        }

        public void Dispose() { TestCerts.SetUserStore(); }

        private static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        /// <summary>
        /// The certificate checks take times as dd/MM/yyyy HH:mm:ss.
        /// </summary>
        private static string Time(DateTime t) { return t.ToString("dd/MM/yyyy HH:mm:ss"); }

        private static byte[] Data(string answer) { return PluginSignerTests.Data(answer); }

        private static string Pdf64(int pages) { return Convert.ToBase64String(PdfTests.MakePdf(pages)); }

        private static List<SignedCms> PdfSignatures(byte[] pdf) { return PdfTests.Signatures(pdf); }

        [Fact]
        public void GetCertInfo_GivesTheStoreCertificate()
        {
            JObject info = JObject.Parse(signer.GetCertInfo(new JArray("0")));
            Assert.Equal(serial, (string)info["serial"]);
            Assert.Equal("0109876543", (string)info["taxNumber"]);
            Assert.Equal(f.Leaf.Base64, (string)info["base64"]);
            TestCerts.SetUserStore();
            // An empty store gives an empty string, not an error object.
            Assert.Equal("", signer.GetCertInfo(new JArray()));
        }

        [Fact]
        public void SignXML_WithoutAndWithOptions()
        {
            byte[] signed = Data(signer.SignXML(new JArray(B64(Doc))));
            Assert.True(Xml.Verify(signed));
            Assert.Equal(cert.Thumbprint, Xml.GetCertificate(signed).Thumbprint);

            signed = Data(signer.SignXML(new JArray(B64(Doc), "{\"CertificateSerial\":\"" + serial + "\",\"TagSigning\":\"Body\"}")));
            Assert.True(Xml.Verify(signed));
            // TagSigning names the element to sign; it gets Id="signerid01" as the reference
            // target.
            Assert.Contains("<Body Id=\"signerid01\">", Encoding.UTF8.GetString(signed));

            // XML that does not parse gives code 1, "Bad input".
            Assert.Equal("{\"code\":1,\"data\":\"\",\"type\":null,\"error\":\"Bad input\",\"serial\":null}", signer.SignXML(new JArray(B64("<Root>"))));
        }

        [Fact]
        public void SignCMS_AndSignHash()
        {
            byte[] content = Encoding.UTF8.GetBytes("nội dung");
            SignedCms cms = new SignedCms();
            cms.Decode(Data(signer.SignCMS(new JArray(Convert.ToBase64String(content)))));
            // true checks the signature only, not the chain, since the test CA is not trusted.
            cms.CheckSignature(true);
            Assert.Equal(content, cms.ContentInfo.Content);
            Assert.Equal(cert.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);

            // SignHash takes a SHA-1 digest and returns a bare PKCS#1 v1.5 signature, hence
            // VerifyHash.
            byte[] digest = new SHA1Managed().ComputeHash(content);
            byte[] signature = Data(signer.SignHash(new JArray(Convert.ToBase64String(digest))));
            Assert.True(((RSA)f.Leaf.Cert.PublicKey.Key).VerifyHash(digest, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void SignOffice_SignsADocx()
        {
            byte[] signed = Data(signer.SignOffice(new JArray(Convert.ToBase64String(OfficeStubTests.MakeDocx("Xin chào")))));
            Assert.True(new Office().Verify(signed));
        }

        [Fact]
        public void SignArrData_SignsEachItemByType()
        {
            string xml = JsonConvert.SerializeObject(new[] { B64(Doc), B64("<a>2</a>") });
            // Arguments: a JSON array of base64 items, the item type, the certificate serial.
            // Answers keep the items' order.
            List<string> answers = JsonConvert.DeserializeObject<List<string>>(signer.SinArrData(new JArray(xml, "xml", serial)));
            Assert.Equal(2, answers.Count);
            Assert.All(answers, a => Assert.True(Xml.Verify(Data(a))));

            string txt = JsonConvert.SerializeObject(new[] { B64("một") });
            SignedCms cms = new SignedCms();
            cms.Decode(Data(JsonConvert.DeserializeObject<List<string>>(signer.SinArrData(new JArray(txt, "txt", serial)))[0]));
            cms.CheckSignature(true);

            string docx = JsonConvert.SerializeObject(new[] { Convert.ToBase64String(OfficeStubTests.MakeDocx("Xin chào")) });
            Assert.True(new Office().Verify(Data(JsonConvert.DeserializeObject<List<string>>(signer.SinArrData(new JArray(docx, "docx", serial)))[0])));

            // pdf with its options as the fifth argument (the fourth, "0", leaves the PIN cache alone)
            string pdf = JsonConvert.SerializeObject(new[] { Pdf64(2) });
            Assert.Single(PdfSignatures(Data(JsonConvert.DeserializeObject<List<string>>(signer.SinArrData(new JArray(pdf, "pdf", serial, "0", "{\"page\":2}")))[0])));
        }

        [Fact]
        public void SignArrDataAdvanced_SignsMixedItems_WithTheSerial()
        {
            byte[] content = Encoding.UTF8.GetBytes("tài liệu");
            string items = JsonConvert.SerializeObject(new[]
            {
                JsonConvert.SerializeObject(new { type = "xml", data = B64(Doc), sigOptions = "{\"TagSigning\":\"Body\"}" }),
                JsonConvert.SerializeObject(new { type = "cms", data = Convert.ToBase64String(content) }),
                JsonConvert.SerializeObject(new { type = "cmsdetached", data = Convert.ToBase64String(content) }),
                JsonConvert.SerializeObject(new { type = "pdf", data = Pdf64(1), sigOptions = "{\"Signer\":\"Trần Thị B\"}" }),
            });
            // Each item is itself a JSON string with type, data and optional sigOptions; answers
            // keep that order and carry the serial.
            List<JObject> answers = JsonConvert.DeserializeObject<List<string>>(signer.SinArrDataAdvanced(new JArray(items, serial))).Select(JObject.Parse).ToList();
            Assert.Equal(new[] { "xml", "cms", "cmsdetached", "pdf" }, answers.Select(a => (string)a["type"]));
            Assert.All(answers, a => Assert.Equal(serial, (string)a["serial"]));
            Assert.True(Xml.Verify(Convert.FromBase64String((string)answers[0]["data"])));
            byte[] detached = Convert.FromBase64String((string)answers[2]["data"]);
            // A cmsdetached answer is a raw SHA-1 RSA signature over the content, not a CMS
            // structure.
            Assert.True(((RSA)f.Leaf.Cert.PublicKey.Key).VerifyData(content, detached, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            Assert.Single(PdfSignatures(Convert.FromBase64String((string)answers[3]["data"])));

            // no certificate in the store
            TestCerts.SetUserStore();
            // With no certificate, the whole batch is answered by a single code 2 entry.
            Assert.Equal("[\"{\\\"code\\\":2,\\\"data\\\":\\\"\\\",\\\"type\\\":null,\\\"error\\\":\\\"Not found certificate\\\",\\\"serial\\\":null}\"]", signer.SinArrDataAdvanced(new JArray(items, null)));
        }

        [Fact]
        public void SignPDF_WithoutAndWithOptions()
        {
            byte[] signed = Data(signer.SignPDF(new JArray(Pdf64(2))));
            Assert.Equal(cert.Thumbprint, PdfSignatures(signed).Single().SignerInfos[0].Certificate.Thumbprint);

            signed = Data(signer.SignPDF(new JArray(Convert.ToBase64String(signed), "{\"CertificateSerial\":\"" + serial + "\",\"page\":2,\"Signer\":\"Trần Thị B\"}")));
            // Two signatures after re-signing show that the first one is kept.
            Assert.Equal(2, PdfSignatures(signed).Count);

            // A page beyond the document's page count gives code 7.
            Assert.Equal("{\"code\":7,\"data\":\"\",\"type\":null,\"error\":\"Page number not allow\",\"serial\":null}", signer.SignPDF(new JArray(Pdf64(1), "{\"page\":5}")));
        }

        [Fact]
        public void SignPDFMultiplePages_OneSignaturePerPage()
        {
            byte[] signed = Data(signer.SignPDFMutilplePages(new JArray(Pdf64(3), "{\"PagesArray\":[1,2,3]}")));
            Assert.Equal(3, PdfSignatures(signed).Count);
            // Without PagesArray the answer is code 6.
            Assert.Equal("{\"code\":6,\"data\":\"\",\"type\":null,\"error\":\"Not found mutilple pages pramater\",\"serial\":null}", signer.SignPDFMutilplePages(new JArray(Pdf64(3), "{}")));
        }

        [Fact]
        public void CertificateChecks_ValidTime_Ocsp_Crl()
        {
            using (RevocationSetup r = new RevocationSetup("IE Revocation CA"))
            {
                TestCa ca = r.Ca; TestHttpServer http = r.Http; int ocspPort = r.OcspPort; string ocspUrl = r.OcspUrl; TestLeaf good = r.Good, revoked = r.Revoked;
                TestCerts.SetUserStore(good.WithKey);
                string goodSerial = good.Cert.GetSerialNumberString();
                string now = Time(DateTime.Now);

                // Results: 0 valid, 3 for a time before NotBefore, 4 revoked.
                Assert.Equal("0", signer.CheckValidTime(new JArray(goodSerial, now)).ToString());
                Assert.Equal("3", signer.CheckValidTimeBase64(new JArray(good.Base64, Time(good.Cert.NotBefore.AddDays(-1)))).ToString());
                using (ca.StartOcspResponder(ocspPort))
                {
                    Assert.Equal("0", signer.CheckOCSP(new JArray(goodSerial, now, ocspUrl)).ToString());
                    Assert.Equal("4", signer.CheckOCSPBase64(new JArray(revoked.Base64, now, null)).ToString());
                    Assert.Equal("0", signer.ValidateCertificate(new JArray(goodSerial, now, null)).ToString());
                    Assert.Equal("4", signer.ValidateCertificateBase64(new JArray(revoked.Base64, now, null)).ToString());
                }
                Assert.Equal("0", signer.CheckCRL(new JArray(goodSerial, now, http.Url + "ca.crl", null)).ToString());
                // Here the CRL is given as base64 in the fourth argument, with no URL.
                Assert.Equal("4", signer.CheckCRLBase64(new JArray(revoked.Base64, now, null, Convert.ToBase64String(ca.Crl()))).ToString());
                // too few arguments: the code's 1
                Assert.Equal("1", signer.CheckCRLBase64(new JArray(revoked.Base64)).ToString());
            }
        }

        [Fact]
        public void SetLanguage_AndTheCertificateSourceOptions()
        {
            // LANGUAGE and the three options are static; the finally restores them so later tests
            // see the defaults.
            try
            {
                Assert.Equal("{\"code\":1, \"data\":\"\", \"error\":\"Set language successfully\"}", signer.SetLanguage(new JArray("en_us")));
                Assert.Equal("en_us", DocumentSigner.LANGUAGE);
                Assert.Equal("{\"code\":-1, \"data\":\"\", \"error\":\"Failed to set language\"}", signer.SetLanguage(new JArray()));

                Assert.Equal("{\"code\":1, \"data\":\"\", \"error\":\"Set option successfully\"}", signer.SetGetCertFromUsbToken(new JArray("1")));
                Assert.True(DocumentSigner.GetCertOnlyFromToken);
                Assert.Equal("{\"code\":1, \"data\":\"\", \"error\":\"Set option successfully\"}", signer.SetGetCertByPkcs11(new JArray("1")));
                Assert.True(DocumentSigner.GetCertByPkcs11);
                Assert.Equal("{\"code\":1, \"data\":\"\", \"error\":\"Set option show list successfully\"}", signer.SetShowCertListDialog(new JArray("1")));
                // one certificate in the store, and the list opens for it: the user cancels
                bool opened = false;
                // Clicks Cancel once the "Certificate" window opens; a cancelled choice gives an
                // empty string.
                CertificateWindowStubTests.WhenWindowOpens("Certificate", form => { opened = true; ((System.Windows.Forms.Button)form.CancelButton).PerformClick(); });
                Assert.Equal("", signer.GetCertInfo(new JArray("0")));
                Assert.True(opened);
                Assert.Equal("{\"code\":-1, \"data\":\"\", \"error\":\"Failed to set option get cert by pkcs11\"}", signer.SetGetCertByPkcs11(new JArray()));

                // certificates only from a PKCS#11 token, and no token here: none to give
                Assert.Equal("", signer.GetCertInfo(new JArray("1")));
            }
            finally
            {
                DocumentSigner.LANGUAGE = "vi_VN";
                DocumentSigner.GetCertOnlyFromToken = DocumentSigner.GetCertByPkcs11 = DocumentSigner.ShowCertListDialog = false;
            }
        }

        [Fact]
        public void CheckToken_WithoutToken_AndGetComputerInfo()
        {
            // -1 when no token is present.
            Assert.Equal("-1", signer.CheckToken().ToString());
            JObject info = JObject.Parse(PrivoRio.Common.Utils.GetComputerInfo());
            Assert.Equal(Environment.MachineName, (string)info["ComputerName"]);
            Assert.Equal(Environment.UserName, (string)info["UserName"]);
        }
    }
}
