using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoRio.Common;
using PrivoRio.Signatures;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Shared by all tests of the class. Ca is trusted, Untrusted never is, and Leaf is issued by
    /// the trusted one.
    /// </summary>
    public class SignatureCoreFixture : IDisposable
    {
        public readonly TestCa Ca = new TestCa();
        public readonly TestCa Untrusted = new TestCa("Untrusted CA");
        public readonly TestLeaf Leaf;

        public SignatureCoreFixture()
        {
            Ca.Trust();
            Leaf = Ca.Issue("/CN=Nguyen Van A/UID=MST:0101234567");
        }

        public void Dispose() { Ca.Dispose(); Untrusted.Dispose(); }
    }

    [Collection("CertStore")]
    public class SignatureCoreTests : IClassFixture<SignatureCoreFixture>
    {
        // two Inv elements: ParrentTagSigning Root picks the second, which has an Id
        private const string Doc = "<Root><Header><Inv>h</Inv></Header><Body>b</Body><Inv Id=\"inv1\"><Line>1</Line></Inv></Root>";
        private readonly SignatureCoreFixture f;

        public SignatureCoreTests(SignatureCoreFixture fixture) { f = fixture; }

        /// <summary>
        /// Local time as dd/MM/yyyy HH:mm:ss, the same format SigningTime takes, for example
        /// 20/05/2013 11:45:36.
        /// </summary>
        private static string Time(DateTime t) { return t.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"); }

        [Theory]
        [InlineData(null)]
        [InlineData("{\"TagSigning\":\"Body\"}")]
        [InlineData("{\"TagSigning\":\"Inv\",\"ParrentTagSigning\":\"Root\",\"TagSaveResult\":\"Signatures\",\"DigestMethod\":\"sha256\",\"SignatureMethod\":\"sha256-rsa\",\"SigningTime\":\"20/05/2013 11:45:36\",\"ValidateBefore\":true}")]
        [InlineData("{\"TagSaveResult\":\"Header\",\"SignatureMethod\":\"sha1-rsa\",\"NodeToSign\":\"x\"}")]
        public void Xml_SignsWithOptions_AndVerifies(string options)
        {
            X509Certificate2 cert = f.Leaf.WithKey;
            // A null signer leaves every option at its default.
            XmlSigner signer = options == null ? null : JsonConvert.DeserializeObject<XmlSigner>(options);
            byte[] output;
            Assert.Equal(0, new Xml(Encoding.UTF8.GetBytes(Doc)).Sign(out output, cert, signer));

            Assert.True(Xml.Verify(output));
            Assert.Equal(0, Xml.VerifySignature(output));
            Assert.Equal(0, new Xml(output).Verify());
            Assert.Equal(cert.Thumbprint, Xml.GetCertificate(output).Thumbprint);
            string xml = Encoding.UTF8.GetString(output);
            // An element without an Id gets signerid01 so that the Reference can point at it.
            if (signer?.TagSigning == "Body") Assert.Contains("<Body Id=\"signerid01\">", xml);
            if (signer?.TagSigning == "Inv") Assert.Contains("<Reference URI=\"#inv1\">", xml);
            // The Signature must sit inside the TagSaveResult element, so the search starts at
            // that element.
            if (signer?.TagSaveResult != null) Assert.Contains("<Signature Id=\"signature\"", xml.Substring(xml.IndexOf("<" + signer.TagSaveResult)));
            // SigningTime is given as local time and written in UTC, so the expected text goes
            // through ToUniversalTime.
            if (signer?.SigningTime != null) Assert.Contains(new DateTime(2013, 5, 20, 11, 45, 36, DateTimeKind.Local).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"), xml);
            if (signer?.DigestMethod != null) Assert.Contains("http://www.w3.org/2001/04/xmlenc#sha256", xml);
        }

        [Fact]
        public void Xml_ErrorCodes()
        {
            X509Certificate2 cert = f.Leaf.WithKey;
            byte[] output;
            // A missing tag gives 8, malformed or empty XML gives 1, and no certificate gives 2.
            Assert.Equal(8, new Xml(Encoding.UTF8.GetBytes(Doc)).Sign(out output, cert, new XmlSigner { TagSigning = "Missing" }));
            Assert.Equal(1, new Xml(Encoding.UTF8.GetBytes("<Root><Body>")).Sign(out output, cert, null));
            Assert.Equal(1, new Xml(new byte[0]).Sign(out output, cert, null));
            Assert.Equal(2, new Xml(Encoding.UTF8.GetBytes(Doc)).Sign(out output, (X509Certificate2)null, null));

            new Xml(Encoding.UTF8.GetBytes(Doc)).Sign(out output, cert, null);
            // One character of the signed body is changed after signing.
            byte[] broken = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(output).Replace("<Body>b</Body>", "<Body>c</Body>"));
            Assert.False(Xml.Verify(broken));
            // With ValidateBefore, the existing signature is checked first, so a broken one stops
            // signing with code 10.
            Assert.Equal(10, new Xml(broken).Sign(out output, cert, new XmlSigner { ValidateBefore = true }));

            // signed with a key whose certificate no trusted root vouches for
            new Xml(Encoding.UTF8.GetBytes(Doc)).Sign(out output, f.Untrusted.Issue("/CN=Tu Ky").WithKey, null);
            Assert.Equal(1, Xml.VerifySignature(output));
            Assert.Equal(10, new Xml(output).Sign(out output, cert, new XmlSigner { ValidateBefore = true }));
        }

        [Fact]
        public void Cms_SignAttached_AndSignHash()
        {
            X509Certificate2 cert = f.Leaf.WithKey;
            byte[] content = Encoding.UTF8.GetBytes("nội dung cần ký");
            byte[] output;
            Assert.Equal(0, new Cms(content).Sign(out output, cert));
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(output);
            // Passing true checks the signature only, not the chain, so the test CA's missing CRL
            // does not matter here.
            signedCms.CheckSignature(true);
            Assert.Equal(content, signedCms.ContentInfo.Content);
            Assert.Equal(cert.Thumbprint, signedCms.SignerInfos[0].Certificate.Thumbprint);
            // Verify checks the chain and its revocation too: Mono fetches no CRL for the test CA
            Assert.False(new Cms().Verify(output, DateTime.Now));
            Assert.Equal(1, new Cms(output).Verify());

            // SignHash takes a ready SHA-1 digest and returns a bare PKCS#1 signature, not a CMS
            // message, which is why it is checked with VerifyHash on the public key.
            byte[] digest = new SHA1Managed().ComputeHash(content);
            Assert.Equal(0, new Cms(digest).SignHash(out output, cert));
            Assert.True(((RSA)f.Leaf.Cert.PublicKey.Key).VerifyHash(digest, output, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

            // Empty or null content gives 1, and no certificate gives 2.
            Assert.Equal(1, new Cms(new byte[0]).Sign(out output, cert));
            Assert.Equal(1, new Cms(null).SignHash(out output, cert));
            Assert.Equal(2, new Cms(content).Sign(out output, (X509Certificate2)null));
            Assert.Equal(2, new Cms(digest).SignHash(out output, null));
        }

        [Fact]
        public void CertificateChoice_OneCertInStore_BySerial_AndCertInfo()
        {
            TestCerts.SetUserStore(f.Leaf.WithKey);
            CertificateHandle handle = new CertificateHandle();
            string serial = f.Leaf.Cert.SerialNumber;

            int code;
            // With one certificate in the store, it is picked without a window.
            X509Certificate2 chosen = handle.LoadCertificateFromWindowsStore(out code);
            Assert.Equal(f.Leaf.Cert.Thumbprint, chosen.Thumbprint);
            Assert.True(chosen.HasPrivateKey);
            Assert.Equal((int)ErrorCode.ERR_NUMBER_OK, code);
            Assert.Equal(chosen.Thumbprint, handle.GetCertificate(serial).Thumbprint);
            // Serials match regardless of case.
            Assert.Equal(chosen.Thumbprint, handle.GetCertificate(serial.ToLower(), out code).Thumbprint);
            Assert.Equal(chosen.Thumbprint, handle.GetCertificate("0BADBEEF").Thumbprint); // unknown serial: the only certificate

            JObject info = JObject.Parse(handle.GetCertInfo());
            Assert.Equal(serial, (string)info["serial"]);
            // The UID value MST:0101234567 gives taxNumber 0101234567, with the prefix dropped.
            Assert.Equal("0101234567", (string)info["taxNumber"]);
            Assert.Equal("Nguyen Van A", (string)info["subjectCN"]);
            Assert.Equal("Test CA", (string)info["issuerCN"]);
            Assert.Equal(f.Leaf.Base64, (string)info["base64"]);

            // a serial list naming no certificate of the store: nothing to pick, no window
            Assert.Null(handle.GetCertificate(new List<string> { "0badbeef" }, out code, "vi_vn"));
            Assert.Equal((int)ErrorCode.ERR_NUMBER_OK, code);
            TestCerts.SetUserStore();
            // An empty store gives an empty string, not null.
            Assert.Equal("", handle.GetCertInfo());
            Assert.Null(handle.LoadCertificateFromWindowsStore());
        }

        [Fact]
        public void CheckValidTime_InsideBeforeAfter()
        {
            CertificateHandle handle = new CertificateHandle();
            X509Certificate2 cert = f.Leaf.Cert;
            Assert.Equal((int)ValidateStatus.GOOD, handle.CheckValidTimeBase64(f.Leaf.Base64, Time(DateTime.Now)));
            // A full day on either side of the validity period keeps the seconds-only time format
            // from mattering.
            Assert.Equal((int)ValidateStatus.NOT_YET_VALID, handle.CheckValidTimeBase64(f.Leaf.Base64, Time(cert.NotBefore.AddDays(-1))));
            Assert.Equal((int)ValidateStatus.EXPIRED, handle.CheckValidTimeBase64(f.Leaf.Base64, Time(cert.NotAfter.AddDays(1))));
            Assert.Equal((int)SignatureError.FILE_SIGN_CERT_NULL, handle.CheckValidTimeBase64("", Time(DateTime.Now)));
            Assert.Equal((int)SignatureError.FILE_SIGN_CERT_NULL, handle.CheckValidTime("0badbeef", Time(DateTime.Now)));
        }

        [Fact]
        public void Revocation_OcspAndCrl_GoodAndRevoked()
        {
            using (RevocationSetup r = new RevocationSetup("Revocation CA"))
            {
                TestCa ca = r.Ca; TestHttpServer http = r.Http; int ocspPort = r.OcspPort; string ocspUrl = r.OcspUrl; TestLeaf good = r.Good, revoked = r.Revoked;
                byte[] crl = r.Crl;
                CertificateHandle handle = new CertificateHandle();
                string now = Time(DateTime.Now);

                using (ca.StartOcspResponder(ocspPort))
                {
                    // Even without a URL, the check reaches the responder and answers good.
                    Assert.Equal((int)SignatureError.FILE_SIGN_OCSP_STATUS_GOOD, handle.CheckOCSPBase64(good.Base64, now, null));
                    Assert.Equal((int)SignatureError.FILE_SIGN_OCSP_STATUS_REVOKED, handle.CheckOCSPBase64(revoked.Base64, now, ocspUrl));
                    Assert.Equal((int)ValidateStatus.GOOD, handle.ValidateCertificateBase64(good.Base64, now, null));
                    Assert.Equal((int)ValidateStatus.REVOKED, handle.ValidateCertificateBase64(revoked.Base64, now, null));
                    // revoked only from now on: still good at a time before the revocation
                    Assert.Equal((int)SignatureError.FILE_SIGN_OCSP_STATUS_GOOD, handle.CheckOCSPBase64(revoked.Base64, Time(DateTime.Now.AddHours(-1)), null));
                }
                // an answer signed by an ordinary certificate of the CA, not an OCSP responder's, proves nothing
                int leafPort = TestCerts.FreePort();
                using (ca.StartOcspResponder(leafPort, good))
                {
                    Assert.Equal((int)SignatureError.FILE_SIGN_OCSP_STATUS_UNKNOWN, handle.CheckOCSPBase64(good.Base64, now, "http://127.0.0.1:" + leafPort + "/"));
                }
                // responder gone
                Assert.Equal((int)SignatureError.FILE_SIGN_OCSP_STATUS_UNKNOWN, handle.CheckOCSPBase64(good.Base64, now, null));
                // With the responder stopped, validation reports that it could not check, not that
                // the certificate is good.
                Assert.Equal((int)ValidateStatus.CAN_NOT_CHECK_REVOCATION, handle.ValidateCertificateBase64(good.Base64, now, null));

                Assert.Equal((int)ValidateStatus.GOOD, handle.CheckCRLBase64(good.Base64, now, http.Url + "ca.crl", null));
                Assert.Equal((int)ValidateStatus.REVOKED, handle.CheckCRLBase64(revoked.Base64, now, http.Url + "ca.crl", null));
                // The CRL can be fetched from a URL or passed in as base64, and both give the same
                // answers.
                Assert.Equal((int)ValidateStatus.GOOD, handle.CheckCRLBase64(good.Base64, now, null, Convert.ToBase64String(crl)));
                Assert.Equal((int)ValidateStatus.REVOKED, handle.CheckCRLBase64(revoked.Base64, now, null, Convert.ToBase64String(crl)));
                // a CRL not signed by the issuer, or none at the URL, proves nothing
                Assert.Equal((int)ValidateStatus.CAN_NOT_CHECK_REVOCATION, handle.CheckCRLBase64(revoked.Base64, now, null, Convert.ToBase64String(f.Ca.Crl())));
                Assert.Equal((int)ValidateStatus.CAN_NOT_CHECK_REVOCATION, handle.CheckCRLBase64(revoked.Base64, now, http.Url + "none.crl", null));

                // an issuer URL that serves a CA no trusted root vouches for
                http.Files["untrusted.crt"] = f.Untrusted.Cert.RawData;
                // Issued by the untrusted CA, with the issuer URL pointing at the served
                // certificate. The issuer is found, but no trusted root backs it.
                string forged = f.Untrusted.Issue("/CN=Forged", http.Url + "untrusted.crt", ocspUrl).Base64;
                Assert.Equal((int)SignatureError.FILE_SIGN_ISSUER_CERT_NULL, handle.CheckOCSPBase64(forged, now, null));
                Assert.Equal((int)ValidateStatus.NOT_FOUND_ISSUER_CERT, handle.ValidateCertificateBase64(forged, now, null));

                // no AIA issuer URL: the issuer cannot be found
                Assert.Equal((int)SignatureError.FILE_SIGN_ISSUER_CERT_NULL, handle.CheckOCSPBase64(f.Leaf.Base64, now, ocspUrl));
                Assert.Equal((int)ValidateStatus.NOT_FOUND_ISSUER_CERT, handle.ValidateCertificateBase64(f.Leaf.Base64, now, ocspUrl));
                // Without the issuer, even a matching CRL cannot be checked, so this fails before
                // revocation is looked at.
                Assert.Equal((int)SignatureError.FILE_SIGN_ISSUER_CERT_NULL, handle.CheckCRLBase64(f.Leaf.Base64, now, null, Convert.ToBase64String(crl)));
            }
        }

        // 002's encoding: certHex = base64(shift +3(HEX(UTF-16LE(base64(PKCS#12))))); password = HEX(UTF-16LE(base64(shift +3(HEX(UTF-16LE(password))))))
        private static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }
        /// <summary>
        /// Adds 3 to every character code. Hex gives upper-case digits without dashes, so "0A"
        /// becomes "3D".
        /// </summary>
        private static string Shift(string s) { StringBuilder sb = new StringBuilder(); foreach (char c in s) sb.Append((char)(c + 3)); return sb.ToString(); }

        [Fact]
        public void SignMessage_WithEncodedAppCertificate()
        {
            // Each layer is built from the inside out, in the order of the comment above.
            // Encoding.Unicode is UTF-16LE.
            string certHex = Convert.ToBase64String(Encoding.ASCII.GetBytes(Shift(Hex(Encoding.Unicode.GetBytes(Convert.ToBase64String(f.Leaf.Pfx))))));
            string password = Hex(Encoding.Unicode.GetBytes(Convert.ToBase64String(Encoding.ASCII.GetBytes(Shift(Hex(Encoding.Unicode.GetBytes(TestLeaf.Password)))))));
            string answer = Utils.SignMessage(certHex, password, "xin chào");

            // 512 lower-case hex digits make a 256-byte signature, the size a 2048-bit RSA key
            // gives.
            Assert.Matches("^[0-9a-f]{512}$", answer);
            byte[] signature = new byte[answer.Length / 2];
            for (int i = 0; i < signature.Length; i++) signature[i] = Convert.ToByte(answer.Substring(2 * i, 2), 16);
            // The message is signed as its UTF-8 bytes, with SHA-1 and PKCS#1 padding.
            Assert.True(((RSA)f.Leaf.Cert.PublicKey.Key).VerifyData(Encoding.UTF8.GetBytes("xin chào"), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

            // A truncated certificate string, or a password that does not open the PKCS#12, gives
            // null rather than an exception.
            Assert.Null(Utils.SignMessage(certHex.Substring(0, 100), password, "xin chào"));
            Assert.Null(Utils.SignMessage(certHex, Hex(Encoding.Unicode.GetBytes("d3Jvbmc=")), "xin chào"));
        }
    }
}
