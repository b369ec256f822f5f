// Stand-in for iTextSharp 5's iTextSharp.text.pdf.security (not served here): only the members SignatureCore calls.
// MakeSignature.SignDetached builds a detached CMS (PKCS#7) over the byte range with BouncyCastle 1.9.0: signed
// attributes (content type, message digest, and for CAdES the signing certificate v2), the signer's certificates,
// and the RFC 3161 time-stamp token of the TSA as unsigned attribute. PdfPKCS7 checks such a CMS read back from a document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using CmsAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard
    {
        CMS, CADES
    }

    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        string GetEncryptionAlgorithm();
        byte[] Sign(byte[] message);
    }

    // Signs with the certificate's RSA private key (as the .NET store hands it over).
    public class X509Certificate2Signature : IExternalSignature
    {
        private readonly X509Certificate2 certificate;
        private readonly string hashAlgorithm;

        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
        {
            if (!certificate.HasPrivateKey)
            {
                throw new ArgumentException("No private key.");
            }
            this.certificate = certificate;
            this.hashAlgorithm = DigestUtilities.GetAlgorithmName(DigestUtilities.GetObjectIdentifier(hashAlgorithm));
        }

        public string GetHashAlgorithm()
        {
            return hashAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            // Always RSA, and Sign casts to RSACryptoServiceProvider, so any other key type
            // throws; iText's version also takes DSA keys.
            return "RSA";
        }

        public byte[] Sign(byte[] message)
        {
            return ((RSACryptoServiceProvider)certificate.PrivateKey).SignData(message, hashAlgorithm.Replace("-", ""));
        }
    }

    public interface ITSAClient
    {
        int GetTokenSizeEstimate();
        IDigest GetMessageDigest();
        byte[] GetTimeStampToken(byte[] imprint);
    }

    // RFC 3161 over HTTP POST (application/timestamp-query), Basic authentication when a user is given.
    public class TSAClientBouncyCastle : ITSAClient
    {
        private readonly string url, username, password, digestAlgorithm;
        private readonly int tokenSizeEstimate;

        public TSAClientBouncyCastle(string url, string username, string password, int tokSzEstimate, string digestAlgorithm)
        {
            this.url = url;
            this.username = username;
            this.password = password;
            tokenSizeEstimate = tokSzEstimate;
            this.digestAlgorithm = digestAlgorithm;
        }

        public int GetTokenSizeEstimate()
        {
            return tokenSizeEstimate;
        }

        public IDigest GetMessageDigest()
        {
            return DigestUtilities.GetDigest(digestAlgorithm);
        }

        public byte[] GetTimeStampToken(byte[] imprint)
        {
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            TimeStampRequest request = generator.Generate(DigestUtilities.GetObjectIdentifier(digestAlgorithm).Id, imprint, BigInteger.ValueOf(DateTime.Now.Ticks));
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "POST";
            http.ContentType = "application/timestamp-query";
            if (!string.IsNullOrEmpty(username))
            {
                http.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            }
            byte[] body = request.GetEncoded();
            using (Stream s = http.GetRequestStream())
            {
                s.Write(body, 0, body.Length);
            }
            MemoryStream answer = new MemoryStream();
            using (WebResponse r = http.GetResponse())
            {
                r.GetResponseStream().CopyTo(answer);
            }
            TimeStampResponse response = new TimeStampResponse(answer.ToArray());
            response.Validate(request);
            if (response.TimeStampToken == null)
            {
                throw new IOException("Invalid TSA '" + url + "' response, code " + response.Status + ": " + response.GetStatusString());
            }
            return response.TimeStampToken.GetEncoded();
        }
    }

    public static class MakeSignature
    {
        // crlList and ocspClient: SignatureCore passes null; revocation data is not embedded.
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<BcCertificate> chain,
            object crlList, object ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            List<BcCertificate> certs = chain.ToList();
            if (estimatedSize == 0)
            {
                estimatedSize = 8192 + (tsaClient != null ? tsaClient.GetTokenSizeEstimate() + 96 : 0);
            }
            sap.SignerName = CertificateInfo.GetSubjectFields(certs[0]).GetField("CN");
            sap.SubFilter = sigtype == CryptoStandard.CADES ? "/ETSI.CAdES.detached" : "/adbe.pkcs7.detached";
            byte[] range = sap.PreClose(estimatedSize);

            string hashAlgorithm = externalSignature.GetHashAlgorithm();
            DerObjectIdentifier digestOid = DigestUtilities.GetObjectIdentifier(hashAlgorithm);
            AlgorithmIdentifier digestId = new AlgorithmIdentifier(digestOid, DerNull.Instance);
            List<CmsAttribute> signed = new List<CmsAttribute>
            {
                new CmsAttribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                new CmsAttribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(DigestUtilities.CalculateDigest(hashAlgorithm, range)))),
            };
            if (sigtype == CryptoStandard.CADES)
            {
                EssCertIDv2 certId = new EssCertIDv2(digestId, DigestUtilities.CalculateDigest(hashAlgorithm, certs[0].GetEncoded()));
                signed.Add(new CmsAttribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(new SigningCertificateV2(new[] { certId }))));
            }
            DerSet signedSet = new DerSet(signed.Select(a => (Asn1Encodable)a).ToArray());
            byte[] signature = externalSignature.Sign(signedSet.GetDerEncoded());

            Asn1Set unsigned = null;
            if (tsaClient != null)
            {
                byte[] token = tsaClient.GetTimeStampToken(DigestUtilities.DoFinal(Digest(tsaClient.GetMessageDigest(), signature)));
                unsigned = new DerSet(new CmsAttribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(token))));
            }
            X509CertificateStructure signer = X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(certs[0].GetEncoded()));
            // The signature algorithm is always rsaEncryption here, whatever
            // GetEncryptionAlgorithm returns; iText builds it from that value.
            SignerInfo info = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(signer.Issuer, signer.SerialNumber)), digestId, signedSet,
                new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), new DerOctetString(signature), unsigned);
            SignedData data = new SignedData(new DerSet(digestId), new ContentInfo(CmsObjectIdentifiers.Data, null),
                new DerSet(certs.Select(c => (Asn1Encodable)Asn1Object.FromByteArray(c.GetEncoded())).ToArray()), null, new DerSet(info));
            byte[] pkcs7 = new ContentInfo(CmsObjectIdentifiers.SignedData, data).GetDerEncoded();
            if (pkcs7.Length > estimatedSize)
            {
                throw new IOException("Not enough space");
            }
            sap.Close(pkcs7);
        }

        private static IDigest Digest(IDigest digest, byte[] data)
        {
            digest.BlockUpdate(data, 0, data.Length);
            return digest;
        }
    }

    // A signature read back from a document (AcroFields.VerifySignature): the CMS over the bytes of its /ByteRange.
    public class PdfPKCS7
    {
        private readonly Org.BouncyCastle.Cms.CmsSignedData signedData;

        internal PdfPKCS7(byte[] contentsKey, byte[] signedBytes)
        {
            signedData = new Org.BouncyCastle.Cms.CmsSignedData(new Org.BouncyCastle.Cms.CmsProcessableByteArray(signedBytes), contentsKey);
        }

        // True when the signer's message digest matches the signed bytes and its signature matches its certificate's key.
        public bool Verify()
        {
            foreach (Org.BouncyCastle.Cms.SignerInformation signer in signedData.GetSignerInfos().GetSigners())
            {
                foreach (BcCertificate cert in signedData.GetCertificates("Collection").GetMatches(signer.SignerID))
                {
                    try
                    {
                        return signer.Verify(cert);
                    }
                    catch (Org.BouncyCastle.Cms.CmsException)
                    {
                        return false;
                    }
                }
            }
            return false;
        }
    }

    public static class CertificateInfo
    {
        public static X509Name GetSubjectFields(BcCertificate cert)
        {
            return new X509Name(cert.SubjectDN);
        }

        // The subject's fields by their short names (CN, O, ...).
        public class X509Name
        {
            private readonly Org.BouncyCastle.Asn1.X509.X509Name name;

            internal X509Name(Org.BouncyCastle.Asn1.X509.X509Name name)
            {
                this.name = name;
            }

            public string GetField(string name)
            {
                DerObjectIdentifier oid = Org.BouncyCastle.Asn1.X509.X509Name.DefaultLookup[name.ToLowerInvariant()] as DerObjectIdentifier;
                IList<object> values = oid == null ? null : this.name.GetValueList(oid).Cast<object>().ToList();
                return values == null || values.Count == 0 ? null : values[0].ToString();
            }
        }
    }
}
