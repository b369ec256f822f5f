using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace PrivoRio.Common
{
    public class CertExtention
    {
        /// <summary>
        /// URLs of the issuer certificate (Authority Information Access, caIssuers).
        /// </summary>
        public static List<string> GetAuthorityInformationAccessIssuerCertUrl(X509Certificate2 cert)
        {
            return GetAuthorityInformationAccessUrl(cert, AccessDescription.IdADCAIssuers);
        }

        /// <summary>
        /// URLs of the OCSP responder (Authority Information Access, ocsp).
        /// </summary>
        public static List<string> GetAuthorityInformationAccessOcspUrl(X509Certificate2 cert)
        {
            return GetAuthorityInformationAccessUrl(cert, AccessDescription.IdADOcsp);
        }

        private static List<string> GetAuthorityInformationAccessUrl(X509Certificate2 cert, DerObjectIdentifier method)
        {
            List<string> list = new List<string>();
            Org.BouncyCastle.X509.X509Certificate bcCert = new X509CertificateParser().ReadCertificate(cert.RawData);
            Asn1OctetString value = bcCert.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
            if (value == null)
            {
                return list;
            }
            AuthorityInformationAccess aia = AuthorityInformationAccess.GetInstance(X509ExtensionUtilities.FromExtensionValue(value));
            foreach (AccessDescription description in aia.GetAccessDescriptions())
            {
                if (description.AccessMethod.Equals(method) && description.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                {
                    list.Add(DerIA5String.GetInstance(description.AccessLocation.Name).GetString());
                }
            }
            return list;
        }
    }
}
