/*
 * Signs in-memory OPC packages with System.IO.Packaging digital signatures and checks them.
 * Content is copied into a MemoryStream and opened as a Package. SignPackage then walks
 * relationships of one string-table type from the package root, collecting each traversed
 * relationship and every reachable internal part, and signs them together with an extra XML object
 * built from a resource template. Closing the package writes the signature into the stream, whose
 * bytes are re-verified through Verify(byte[]). The int overloads report SIGNING_RESULT codes,
 * while Sign() returns null on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using PrivoRio.Common;
using PrivoRio.Properties;

namespace PrivoRio.Signatures
{
	public partial class Office : Data
	{
		private byte[] content;

		private DateTime signingTime;

		public byte[] Content
		{
			get
			{
				return content;
			}
			set
			{
				content = value;
			}
		}

		public DateTime timeSigning
		{
			get
			{
				return signingTime;
			}
			set
			{
				signingTime = value;
			}
		}

		public Office()
		{
		}

		public Office(byte[] data)
		{
			this.Content = data;
		}

		private void SignPackage(Package package, X509Certificate2 certificate)
		{
			// Filled by AddSignableItems; both lists are passed together to
			// PackageDigitalSignatureManager.Sign.
			List<Uri> partsToSign = new List<Uri>();
			List<PackageRelationshipSelector> relationshipsToSign = new List<PackageRelationshipSelector>();
			// Only root relationships of this one type seed the walk, so parts not reachable from
			// them are left out of the signature.
			foreach (PackageRelationship relationship in package.GetRelationshipsByType(StringTable.StringLookup.GetString(28916)))
			{
				AddSignableItems(relationship, partsToSign, relationshipsToSign);
			}
			PackageDigitalSignatureManager packageDigitalSignatureManager = new PackageDigitalSignatureManager(package);
			// InSignaturePart stores the signing certificate inside the signature part, so Verify
			// needs no separate certificate.
			packageDigitalSignatureManager.CertificateOption = CertificateEmbeddingOption.InSignaturePart;
			DataObject dataObject = CreateOfficeObject(StringTable.StringLookup.GetString(29084), StringTable.StringLookup.GetString(29124));
			Reference reference = new Reference(StringTable.StringLookup.GetString(29204));
			// Uses the same string-table entry as the signatureId given to CreateOfficeObject, so
			// the object template and the signature share one id.
			string signerId = StringTable.StringLookup.GetString(29084);
			DataObject[] objects = new DataObject[1] { dataObject };
			Reference[] additionalReferencesToSign = new Reference[1] { reference };
			// The extra object and reference are signed alongside the collected parts and
			// relationship selectors. The following Close flushes everything into the underlying
			// stream.
			packageDigitalSignatureManager.Sign(partsToSign, certificate, relationshipsToSign, signerId, objects, additionalReferencesToSign);
			package.Close();
		}

		/// <summary>
		/// Depth-first walk. Every visited relationship is selected by Id even when its target is
		/// external, but only internal targets are resolved to parts and descended into. The
		/// Contains check stops revisits, so shared parts and cycles are added once. For example,
		/// two root relationships both pointing to part A yield two selectors but a single URI for
		/// A.
		/// </summary>
		private static void AddSignableItems(PackageRelationship relationship, ICollection<Uri> partsToSign, ICollection<PackageRelationshipSelector> relationshipsToSign)
		{
			PackageRelationshipSelector item = new PackageRelationshipSelector(relationship.SourceUri, PackageRelationshipSelectorType.Id, relationship.Id);
			relationshipsToSign.Add(item);
			if (relationship.TargetMode != TargetMode.Internal)
			{
				return;
			}
			// The target URI is relative to its source, so ResolvePartUri makes it an absolute
			// part URI. GetPart throws if no such part exists, which aborts the whole signing.
			PackagePart part = relationship.Package.GetPart(PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri));
			if (partsToSign.Contains(part.Uri))
			{
				return;
			}
			partsToSign.Add(part.Uri);
			foreach (PackageRelationship childRelationship in part.GetRelationships())
			{
				AddSignableItems(childRelationship, partsToSign, relationshipsToSign);
			}
		}

		/// <summary>
		/// Formats the resource template with signatureId as argument 0 and manifestHashAlgorithm
		/// as argument 1, then wraps the parsed root element as a signature Object. If the result
		/// is not well-formed XML, LoadXml throws.
		/// </summary>
		private static DataObject CreateOfficeObject(string signatureId, string manifestHashAlgorithm)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(string.Format(Resources.GetOfficeObjectTemplate(), signatureId, manifestHashAlgorithm));
			DataObject dataObject = new DataObject();
			dataObject.LoadXml(xmlDocument.DocumentElement);
			// The Id is assigned after LoadXml, so the string-table value replaces any Id coming
			// from the template.
			dataObject.Id = StringTable.StringLookup.GetString(29238);
			return dataObject;
		}

		/// <summary>
		/// Returns null for empty Content or any exception. When re-verification fails, it only
		/// logs the outcome and still returns the signed bytes.
		/// </summary>
		public override byte[] Sign()
		{
			if (Content == null || Content.Length == 0)
			{
				Utils.LOG(StringTable.StringLookup.GetString(29270), StringTable.StringLookup.GetString(29296));
				return null;
			}
			try
			{
				using MemoryStream memoryStream = new MemoryStream();
				// Writing into an expandable MemoryStream lets the package be rewritten there
				// while the caller's array stays untouched.
				memoryStream.Write(Content, 0, Content.Length);
				Package package = Package.Open(memoryStream, FileMode.OpenOrCreate);
				CertificateHandle certificateHandle = new CertificateHandle();
				X509Certificate2 certificate = certificateHandle.LoadCertificateFromWindowsStore();
				SignPackage(package, certificate);
				// The stream already holds the signature here because SignPackage closed the
				// package, flushing its changes.
				if (Verify(memoryStream.ToArray()))
				{
					Utils.LOG(StringTable.StringLookup.GetString(29270), StringTable.StringLookup.GetString(29328));
				}
				else
				{
					Utils.LOG(StringTable.StringLookup.GetString(29270), StringTable.StringLookup.GetString(29364));
				}
				return memoryStream.ToArray();
			}
			catch (Exception ex)
			{
				Utils.LOG(StringTable.StringLookup.GetString(29270), ex.Message);
			}
			return null;
		}

		public int Sign(out byte[] output)
		{
			CertificateHandle certificateHandle = new CertificateHandle();
			X509Certificate2 cert = certificateHandle.LoadCertificateFromWindowsStore();
			return Sign(out output, cert);
		}

		public int Sign(out byte[] output, string serial)
		{
			CertificateHandle certificateHandle = new CertificateHandle();
			X509Certificate2 cert = certificateHandle.GetCertificate(serial);
			return Sign(out output, cert);
		}

		public int Sign(out byte[] output, X509Certificate2 cert)
		{
			// Cleared first so every early return leaves output null. After signing, output is set
			// before verification, so sigSigningFailed still comes with the signed bytes.
			output = null;
			if (Content == null || Content.Length == 0)
			{
				Utils.LOG(StringTable.StringLookup.GetString(29270), StringTable.StringLookup.GetString(29398));
				return (int)SIGNING_RESULT.sigInputNull;
			}
			try
			{
				using MemoryStream memoryStream = new MemoryStream();
				Package package = null;
				// The package is opened before the certificate checks, so input that is not a
				// valid package returns sigBadInput even when the certificate is missing too.
				try
				{
					memoryStream.Write(Content, 0, Content.Length);
					package = Package.Open(memoryStream, FileMode.OpenOrCreate);
				}
				catch (Exception ex)
				{
					Utils.LOG(StringTable.StringLookup.GetString(29270), StringTable.StringLookup.GetString(29452));
					Utils.LOG(StringTable.StringLookup.GetString(29270), ex.Message);
					return (int)SIGNING_RESULT.sigBadInput;
				}
				if (cert == null)
				{
					Utils.LOG(StringTable.StringLookup.GetString(29270), StringTable.StringLookup.GetString(28778));
					return (int)SIGNING_RESULT.sigBadKey;
				}
				if (cert.PrivateKey == null)
				{
					Utils.LOG(StringTable.StringLookup.GetString(29270), StringTable.StringLookup.GetString(28824));
					return (int)SIGNING_RESULT.sigNotFoundPrvKey;
				}
				SignPackage(package, cert);
				output = memoryStream.ToArray();
				// Reopens the written bytes and checks the new signature; if that check fails, the
				// result is sigSigningFailed.
				if (Verify(output))
				{
					Utils.LOG(StringTable.StringLookup.GetString(29270), StringTable.StringLookup.GetString(29328));
					return (int)SIGNING_RESULT.sigSuccess;
				}
				Utils.LOG(StringTable.StringLookup.GetString(29270), StringTable.StringLookup.GetString(29364));
				return (int)SIGNING_RESULT.sigSigningFailed;
			}
			catch (Exception ex)
			{
				Utils.LOG(StringTable.StringLookup.GetString(29270), ex.Message);
				// Cancellation is recognised by the same message texts as in Cms. Any other
				// exception ends as sigUnknow rather than sigSigningFailed.
				if (ex.Message.Contains(StringTable.StringLookup.GetString(28624)) || ex.Message.Contains(StringTable.StringLookup.GetString(28692)))
				{
					return (int)SIGNING_RESULT.sigUserCancel;
				}
			}
			return (int)SIGNING_RESULT.sigUnknow;
		}

		/// <summary>
		/// An unsigned package yields false rather than an exception. VerifySignatures(false)
		/// checks every signature instead of stopping at the first failure, and any result other
		/// than Success counts as false.
		/// </summary>
		private static bool VerifyPackage(Package package)
		{
			if (package == null)
			{
				throw new ArgumentException(StringTable.StringLookup.GetString(29490), StringTable.StringLookup.GetString(29548));
			}
			PackageDigitalSignatureManager packageDigitalSignatureManager = new PackageDigitalSignatureManager(package);
			if (!packageDigitalSignatureManager.IsSigned)
			{
				return false;
			}
			if (packageDigitalSignatureManager.VerifySignatures(false) != VerifyResult.Success)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Treats Content itself as the signed package, so this succeeds only once Content holds
		/// signed output.
		/// </summary>
		public override int Verify() { return Verify(Content) ? (int)VALIDATE_RESULT.verifySuccess : (int)VALIDATE_RESULT.verifyFailed; }

		/// <summary>
		/// Null or empty data throws ArgumentException instead of returning false. Bytes that are
		/// not a package make Package.Open throw, and that exception propagates as well.
		/// </summary>
		public bool Verify(byte[] data)
		{
			if (data == null || data.Length == 0)
			{
				throw new ArgumentException(StringTable.StringLookup.GetString(29566), StringTable.StringLookup.GetString(28574));
			}
			using MemoryStream memoryStream = new MemoryStream();
			memoryStream.Write(data, 0, data.Length);
			return VerifyPackage(Package.Open(memoryStream, FileMode.OpenOrCreate));
		}
	}
}
