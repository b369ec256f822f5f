// Stand-in for System.IO.Packaging.PackageDigitalSignatureManager and PackageRelationshipSelector (WindowsBase), whose
// Mono builds throw NotImplementedException. Compiled into SignatureCore as internal classes (the source types win over
// WindowsBase's); only the members PrivoRio.Signatures.Office calls. It writes and checks an OPC (ECMA-376 part 2) XML-DSig signature
// part: a manifest of the parts' and the selected relationships' digests, signed with the caller's objects and references.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace System.IO.Packaging
{
    internal sealed class PackageRelationshipSelector
    {
        public PackageRelationshipSelector(Uri sourceUri, PackageRelationshipSelectorType selectorType, string selectionCriteria)
        {
            SourceUri = sourceUri;
            SelectionCriteria = selectionCriteria;
        }

        public Uri SourceUri { get; }

        // Office selects by Id only
        public string SelectionCriteria { get; }
    }

    internal sealed class PackageDigitalSignatureManager
    {
        private const string OriginRelationshipType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
        private const string SignatureRelationshipType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";
        private const string OpcSignatureNs = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        private const string RelationshipTransform = "http://schemas.openxmlformats.org/package/2006/RelationshipTransform";
        private const string RelationshipsNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string RelationshipsContentType = "application/vnd.openxmlformats-package.relationships+xml";
        private const string PackageObjectId = "idPackageObject";

        private readonly Package package;

        public PackageDigitalSignatureManager(Package package)
        {
            this.package = package;
        }

        public CertificateEmbeddingOption CertificateOption { get; set; } = CertificateEmbeddingOption.InCertificatePart;

        public string HashAlgorithm { get; set; } = SignedXml.XmlDsigSHA1Url;

        public bool IsSigned => SignatureParts().Any();

        public void Sign(IEnumerable<Uri> parts, X509Certificate certificate, IEnumerable<PackageRelationshipSelector> relationshipSelectors,
            string signatureId, IEnumerable<DataObject> signatureObjects, IEnumerable<Reference> objectReferences)
        {
            X509Certificate2 cert = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
            XmlDocument doc = new XmlDocument();
            XmlElement packageObject = doc.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl);
            packageObject.SetAttribute("Id", PackageObjectId);
            XmlElement manifest = (XmlElement)packageObject.AppendChild(doc.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl));
            foreach (Uri uri in parts)
            {
                PackagePart part = package.GetPart(uri);
                manifest.AppendChild(ManifestReference(doc, uri + "?ContentType=" + part.ContentType, null, Digest(ReadPart(part))));
            }
            foreach (var group in relationshipSelectors.GroupBy(s => s.SourceUri.OriginalString))
            {
                Uri source = group.First().SourceUri;
                List<string> ids = group.Select(s => s.SelectionCriteria).ToList();
                manifest.AppendChild(ManifestReference(doc, PackUriHelper.GetRelationshipPartUri(source) + "?ContentType=" + RelationshipsContentType,
                    ids, Digest(RelationshipsXml(source, ids))));
            }
            XmlElement time = (XmlElement)packageObject.AppendChild(doc.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl));
            time.InnerXml = "<SignatureProperty Id=\"idSignatureTime\" Target=\"#" + signatureId + "\" xmlns=\"" + SignedXml.XmlDsigNamespaceUrl + "\">"
                + "<mdssi:SignatureTime xmlns:mdssi=\"" + OpcSignatureNs + "\"><mdssi:Format>YYYY-MM-DDThh:mm:ss.sTZD</mdssi:Format><mdssi:Value>"
                + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fZ") + "</mdssi:Value></mdssi:SignatureTime></SignatureProperty>";

            SignedXml signedXml = new SignedXml(doc) { SigningKey = cert.PrivateKey };
            signedXml.Signature.Id = signatureId;
            DataObject manifestObject = new DataObject();
            manifestObject.LoadXml(packageObject);
            signedXml.AddObject(manifestObject);
            Reference packageReference = new Reference("#" + PackageObjectId) { Type = SignedXml.XmlDsigNamespaceUrl + "Object", DigestMethod = HashAlgorithm };
            packageReference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(packageReference);
            foreach (DataObject dataObject in signatureObjects) signedXml.AddObject(dataObject);
            foreach (Reference reference in objectReferences) signedXml.AddReference(reference);
            if (CertificateOption == CertificateEmbeddingOption.InSignaturePart)
            {
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            }
            signedXml.ComputeSignature();

            PackagePart origin = SignatureOrigin(true);
            PackagePart signaturePart = package.CreatePart(new Uri("/package/services/digital-signature/xml-signature/" + Guid.NewGuid().ToString("N") + ".psdsxs", UriKind.Relative),
                "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
            using (Stream stream = signaturePart.GetStream(FileMode.Create))
            {
                XmlDocument signature = new XmlDocument { PreserveWhitespace = true };
                signature.AppendChild(signature.ImportNode(signedXml.GetXml(), true));
                signature.Save(stream);
            }
            origin.CreateRelationship(signaturePart.Uri, TargetMode.Internal, SignatureRelationshipType);
        }

        public VerifyResult VerifySignatures(bool exitOnFailure)
        {
            VerifyResult result = VerifyResult.NotSigned;
            foreach (PackagePart part in SignatureParts())
            {
                result = VerifySignature(part);
                if (result != VerifyResult.Success && exitOnFailure) break;
            }
            return result;
        }

        private VerifyResult VerifySignature(PackagePart signaturePart)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            using (Stream stream = signaturePart.GetStream(FileMode.Open, FileAccess.Read)) doc.Load(stream);
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml(doc.DocumentElement);
            X509Certificate2 cert = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
            if (cert == null) return VerifyResult.CertificateRequired;
            if (!signedXml.CheckSignature(cert, true)) return VerifyResult.InvalidSignature;

            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            ns.AddNamespace("mdssi", OpcSignatureNs);
            foreach (XmlElement reference in doc.SelectNodes("//ds:Object[@Id='" + PackageObjectId + "']/ds:Manifest/ds:Reference", ns))
            {
                string[] uri = reference.GetAttribute("URI").Split('?');
                Uri partUri = new Uri(uri[0], UriKind.Relative);
                List<string> ids = reference.SelectNodes("ds:Transforms/ds:Transform/mdssi:RelationshipReference/@SourceId", ns).Cast<XmlNode>().Select(n => n.Value).ToList();
                byte[] content;
                if (ids.Count > 0)
                {
                    // "/dir/_rels/name.rels" holds the relationships of "/dir/name" (Mono's PackUriHelper gives none)
                    int i = uri[0].LastIndexOf("/_rels/");
                    content = RelationshipsXml(new Uri(uri[0].Substring(0, i) + "/" + uri[0].Substring(i + 7, uri[0].Length - i - 12), UriKind.Relative), ids);
                }
                else
                {
                    if (!package.PartExists(partUri)) return VerifyResult.ReferenceNotFound;
                    content = ReadPart(package.GetPart(partUri));
                }
                string digestMethod = reference.SelectSingleNode("ds:DigestMethod/@Algorithm", ns).Value;
                if (reference.SelectSingleNode("ds:DigestValue", ns).InnerText != Convert.ToBase64String(Digest(content, digestMethod)))
                    return VerifyResult.InvalidSignature;
            }
            return VerifyResult.Success;
        }

        private IEnumerable<PackagePart> SignatureParts()
        {
            PackagePart origin = SignatureOrigin(false);
            if (origin == null) return Enumerable.Empty<PackagePart>();
            return origin.GetRelationshipsByType(SignatureRelationshipType)
                .Select(r => PackUriHelper.ResolvePartUri(r.SourceUri, r.TargetUri)).Where(package.PartExists).Select(package.GetPart).ToList();
        }

        private PackagePart SignatureOrigin(bool create)
        {
            foreach (PackageRelationship relationship in package.GetRelationshipsByType(OriginRelationshipType))
            {
                Uri uri = PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri);
                if (package.PartExists(uri)) return package.GetPart(uri);
            }
            if (!create) return null;
            PackagePart origin = package.CreatePart(new Uri("/package/services/digital-signature/origin.psdsor", UriKind.Relative),
                "application/vnd.openxmlformats-package.digital-signature-origin");
            package.CreateRelationship(origin.Uri, TargetMode.Internal, OriginRelationshipType);
            return origin;
        }

        // The relationship transform: only the selected relationships, ordered by Id, then canonical XML
        private byte[] RelationshipsXml(Uri source, List<string> ids)
        {
            IEnumerable<PackageRelationship> relationships = source.OriginalString == "/" ? package.GetRelationships() : package.GetPart(source).GetRelationships();
            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("Relationships", RelationshipsNs));
            foreach (PackageRelationship relationship in relationships.Where(r => ids.Contains(r.Id)).OrderBy(r => r.Id, StringComparer.Ordinal))
            {
                XmlElement element = (XmlElement)root.AppendChild(doc.CreateElement("Relationship", RelationshipsNs));
                element.SetAttribute("Id", relationship.Id);
                element.SetAttribute("Target", relationship.TargetUri.OriginalString);
                element.SetAttribute("TargetMode", relationship.TargetMode.ToString());
                element.SetAttribute("Type", relationship.RelationshipType);
            }
            XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(doc);
            return ((MemoryStream)c14n.GetOutput(typeof(Stream))).ToArray();
        }

        private XmlElement ManifestReference(XmlDocument doc, string uri, List<string> relationshipIds, byte[] digest)
        {
            XmlElement reference = doc.CreateElement("Reference", SignedXml.XmlDsigNamespaceUrl);
            reference.SetAttribute("URI", uri);
            string ds = " xmlns=\"" + SignedXml.XmlDsigNamespaceUrl + "\"";
            string transforms = relationshipIds == null ? "" : "<Transforms" + ds + "><Transform Algorithm=\"" + RelationshipTransform + "\">"
                + string.Concat(relationshipIds.Select(id => "<mdssi:RelationshipReference xmlns:mdssi=\"" + OpcSignatureNs + "\" SourceId=\"" + id + "\" />"))
                + "</Transform><Transform Algorithm=\"" + SignedXml.XmlDsigC14NTransformUrl + "\" /></Transforms>";
            reference.InnerXml = transforms + "<DigestMethod" + ds + " Algorithm=\"" + HashAlgorithm + "\" /><DigestValue" + ds + ">" + Convert.ToBase64String(digest) + "</DigestValue>";
            return reference;
        }

        private byte[] Digest(byte[] content) => Digest(content, HashAlgorithm);

        private static byte[] Digest(byte[] content, string algorithm)
        {
            using (System.Security.Cryptography.HashAlgorithm hash = (System.Security.Cryptography.HashAlgorithm)CryptoConfig.CreateFromName(algorithm))
                return hash.ComputeHash(content);
        }

        private static byte[] ReadPart(PackagePart part)
        {
            using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
