using System;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using PrivoRio.Signatures;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace PrivoRio.Common
{
    public class OcspClient
    {
        public static OcspReq GenerateOcspRequest(X509Certificate issuerCert, BigInteger serialNumber)
        {
            OcspReqGenerator generator = new OcspReqGenerator();
            generator.AddRequest(new CertificateID(CertificateID.HashSha1, issuerCert, serialNumber));
            return generator.Generate();
        }

        public static byte[] PostData(string url, byte[] data, string contentType, string accept)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Accept = accept;
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Status of the certificate at timeCheck (dd/MM/yyyy HH:mm:ss, now when empty) in a response signed by the issuer
        /// or by a valid OCSP-signing responder certificate the issuer signed.
        /// </summary>
        public static OcspCertStatus ProcessOcspResponse(X509Certificate subjectCert, X509Certificate issuerCert, byte[] response, string timeCheck)
        {
            OcspResp ocspResp = new OcspResp(response);
            if (ocspResp.Status != OcspRespStatus.Successful)
            {
                Utils.LOG("ProcessOcspResponse", "OCSP response status " + ocspResp.Status);
                return OcspCertStatus.UNKNOWN;
            }
            BasicOcspResp basicResp = (BasicOcspResp)ocspResp.GetResponseObject();
            AsymmetricKeyParameter key = issuerCert.GetPublicKey();
            X509Certificate[] certs = basicResp.GetCerts();
            if (certs.Length > 0 && !certs[0].Equals(issuerCert))
            {
                certs[0].Verify(key);
                certs[0].CheckValidity();
                if (certs[0].GetExtendedKeyUsage() == null || !certs[0].GetExtendedKeyUsage().Contains(KeyPurposeID.IdKPOcspSigning.Id))
                {
                    return OcspCertStatus.UNKNOWN;
                }
                key = certs[0].GetPublicKey();
            }
            if (!basicResp.Verify(key))
            {
                Utils.LOG("ProcessOcspResponse", "OCSP response signature invalid");
                return OcspCertStatus.UNKNOWN;
            }
            DateTime time = CertificateHandle.ConverStringToDate(timeCheck).ToUniversalTime();
            foreach (SingleResp singleResp in basicResp.Responses)
            {
                if (!singleResp.GetCertID().SerialNumber.Equals(subjectCert.SerialNumber))
                {
                    continue;
                }
                object status = singleResp.GetCertStatus();
                if (status == CertificateStatus.Good)
                {
                    return OcspCertStatus.GOOD;
                }
                if (status is RevokedStatus)
                {
                    return ((RevokedStatus)status).RevocationTime <= time ? OcspCertStatus.REVOKED : OcspCertStatus.GOOD;
                }
                return OcspCertStatus.UNKNOWN;
            }
            return OcspCertStatus.UNKNOWN;
        }
    }
}
