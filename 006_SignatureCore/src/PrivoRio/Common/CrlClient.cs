using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using PrivoRio.Signatures;

namespace PrivoRio.Common
{
    public class CrlClient
    {
        public ValidateStatus CheckCRL(X509Certificate2 subjectX509, X509Certificate2 issuerX509, string timeCheck, string crlUrl)
        {
            try
            {
                return CheckCRL(subjectX509, issuerX509, timeCheck, new WebClient().DownloadData(crlUrl));
            }
            catch (Exception ex)
            {
                Utils.LOG("CheckCRL", ex.Message);
            }
            return ValidateStatus.CAN_NOT_CHECK_REVOCATION;
        }

        /// <summary>
        /// REVOKED when the CRL, signed by the issuer, lists the certificate as revoked at timeCheck (dd/MM/yyyy HH:mm:ss, now when empty).
        /// </summary>
        public ValidateStatus CheckCRL(X509Certificate2 subjectX509, X509Certificate2 issuerX509, string timeCheck, byte[] crlData)
        {
            try
            {
                X509CertificateParser certParser = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate subject = certParser.ReadCertificate(subjectX509.RawData);
                Org.BouncyCastle.X509.X509Certificate issuer = certParser.ReadCertificate(issuerX509.RawData);
                X509Crl crl = new X509CrlParser().ReadCrl(crlData);
                crl.Verify(issuer.GetPublicKey());
                X509CrlEntry entry = crl.GetRevokedCertificate(subject.SerialNumber);
                if (entry != null && entry.RevocationDate <= CertificateHandle.ConverStringToDate(timeCheck).ToUniversalTime())
                {
                    return ValidateStatus.REVOKED;
                }
                return ValidateStatus.GOOD;
            }
            catch (Exception ex)
            {
                Utils.LOG("CheckCRL", ex.Message);
            }
            return ValidateStatus.CAN_NOT_CHECK_REVOCATION;
        }
    }
}
