/*
 * Wraps a byte buffer in a CMS/PKCS#7 SignedData message, or signs it directly with a
 * certificate's RSA key, and checks such messages. The certificate comes from CertificateHandle:
 * either the one LoadCertificateFromWindowsStore picks or the one GetCertificate finds by serial.
 * Each int-returning signer reports a SIGNING_RESULT code instead of throwing. Content is the
 * shared input: the signing methods treat it as the data to sign, while Verify() expects it to
 * already hold an encoded signed message.
 */
using System;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using PrivoRio.Common;
using PrivoRio.Properties;

namespace PrivoRio.Signatures
{
	public partial class Cms : Data
	{
		/// <summary>
		/// Shared input for every Sign and Verify overload; none of them modify it.
		/// </summary>
		private byte[] content;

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

		public Cms()
		{
		}

		public Cms(byte[] data)
		{
			this.Content = data;
		}

		/// <summary>
		/// Throwing counterpart of the int-returning Sign. The certificate lookup runs before
		/// Content is checked. Because detached is false, the encoded message carries Content
		/// itself, not only a signature over it.
		/// </summary>
		public override byte[] Sign()
		{
			CertificateHandle certificateHandle = new CertificateHandle();
			X509Certificate2 certificate = certificateHandle.LoadCertificateFromWindowsStore();
			if (Content == null)
			{
				throw new ArgumentNullException(StringTable.StringLookup.GetString(28574));
			}
			if (certificate == null)
			{
				throw new ArgumentNullException(StringTable.StringLookup.GetString(28586));
			}
			SignedCms signedCms = new SignedCms(new ContentInfo(Content), detached: false);
			// The signer is identified by issuer name and serial number, and the chain include
			// option keeps its default here.
			CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate);
			signedCms.ComputeSignature(signer);
			return signedCms.Encode();
		}

		/// <summary>
		/// Delegates to the core overload, so a missing certificate becomes sigBadKey rather than
		/// an exception.
		/// </summary>
		public int Sign(out byte[] output)
		{
			CertificateHandle certificateHandle = new CertificateHandle();
			X509Certificate2 cert = certificateHandle.LoadCertificateFromWindowsStore();
			return Sign(out output, cert);
		}

		/// <summary>
		/// If GetCertificate yields null for this serial, the core overload returns sigBadKey.
		/// </summary>
		public int Sign(out byte[] output, string serial)
		{
			CertificateHandle certificateHandle = new CertificateHandle();
			X509Certificate2 cert = certificateHandle.GetCertificate(serial);
			return Sign(out output, cert);
		}

		/// <summary>
		/// SignHash signs Content as-is with PKCS#1 v1.5 padding, so Content must already be a
		/// digest for the hash algorithm named in the string table. For unhashed bytes, use
		/// SignData.
		/// </summary>
		public int SignHash(out byte[] output, X509Certificate2 cert)
		{
			output = null;
			if (Content == null || Content.Length == 0)
			{
				return (int)SIGNING_RESULT.sigBadInput;
			}
			if (cert == null)
			{
				return (int)SIGNING_RESULT.sigBadKey;
			}
			if (cert.PrivateKey == null)
			{
				return (int)SIGNING_RESULT.sigNotFoundPrvKey;
			}
			try
			{
				output = cert.GetRSAPrivateKey().SignHash(Content, new HashAlgorithmName(StringTable.StringLookup.GetString(28612)), RSASignaturePadding.Pkcs1);
				return (int)SIGNING_RESULT.sigSuccess;
			}
			catch (Exception ex)
			{
				// Exceptions whose message contains either string-table text map to sigUserCancel
				// without being logged. Any other failure is logged and falls through to
				// sigSigningFailed.
				if (ex.Message.Contains(StringTable.StringLookup.GetString(28624)) || ex.Message.Contains(StringTable.StringLookup.GetString(28692)))
				{
					return (int)SIGNING_RESULT.sigUserCancel;
				}
				Utils.LOG(StringTable.StringLookup.GetString(28730), ex.Message);
			}
			return (int)SIGNING_RESULT.sigSigningFailed;
		}

		/// <summary>
		/// Uses the same checks and codes as SignHash, but SignData hashes Content first, so input
		/// of any length works. No exception is treated as a user cancel here.
		/// </summary>
		public int SignData(out byte[] output, X509Certificate2 cert)
		{
			output = null;
			if (Content == null || Content.Length == 0)
			{
				return (int)SIGNING_RESULT.sigBadInput;
			}
			if (cert == null)
			{
				return (int)SIGNING_RESULT.sigBadKey;
			}
			if (cert.PrivateKey == null)
			{
				return (int)SIGNING_RESULT.sigNotFoundPrvKey;
			}
			try
			{
				output = cert.GetRSAPrivateKey().SignData(Content, new HashAlgorithmName(StringTable.StringLookup.GetString(28612)), RSASignaturePadding.Pkcs1);
				return (int)SIGNING_RESULT.sigSuccess;
			}
			catch (Exception ex)
			{
				Utils.LOG(StringTable.StringLookup.GetString(28730), ex.Message);
			}
			return (int)SIGNING_RESULT.sigSigningFailed;
		}

		/// <summary>
		/// Core signer that the other int-returning Sign overloads reach. Input, certificate and
		/// private key are checked in that order, so empty Content wins over a missing certificate.
		/// </summary>
		public int Sign(out byte[] output, X509Certificate2 certificate)
		{
			output = null;
			if (Content == null || Content.Length == 0)
			{
				return (int)SIGNING_RESULT.sigBadInput;
			}
			if (certificate == null)
			{
				Utils.LOG(StringTable.StringLookup.GetString(28758), StringTable.StringLookup.GetString(28778));
				return (int)SIGNING_RESULT.sigBadKey;
			}
			if (certificate.PrivateKey == null)
			{
				Utils.LOG(StringTable.StringLookup.GetString(28758), StringTable.StringLookup.GetString(28824));
				return (int)SIGNING_RESULT.sigNotFoundPrvKey;
			}
			try
			{
				SignedCms signedCms = new SignedCms(new ContentInfo(Content), detached: false);
				CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate);
				// EndCertOnly embeds just the signer certificate, so a verifier must find the rest
				// of the chain in its own stores.
				signer.IncludeOption = X509IncludeOption.EndCertOnly;
				// silent false allows the key provider to prompt the user during signing, for
				// example for a PIN.
				signedCms.ComputeSignature(signer, silent: false);
				output = signedCms.Encode();
				return (int)SIGNING_RESULT.sigSuccess;
			}
			catch (Exception ex)
			{
				Utils.LOG(StringTable.StringLookup.GetString(28758), ex.Message);
				// Unlike SignHash, the message is logged before the cancel check, so cancels are
				// logged as well.
				if (ex.Message.Contains(StringTable.StringLookup.GetString(28624)) || ex.Message.Contains(StringTable.StringLookup.GetString(28692)))
				{
					return (int)SIGNING_RESULT.sigUserCancel;
				}
			}
			return (int)SIGNING_RESULT.sigSigningFailed;
		}

		/// <summary>
		/// Content is decoded as an encoded SignedCms, so this succeeds only when Content holds a
		/// signed message such as a Sign result, not the raw data.
		/// </summary>
		public override int Verify() { return Verify(Content, DateTime.Now) ? (int)VALIDATE_RESULT.verifySuccess : (int)VALIDATE_RESULT.verifyFailed; }

		public bool Verify(byte[] input, DateTime validateTime)
		{
			if (input == null)
			{
				throw new ArgumentNullException(StringTable.StringLookup.GetString(28870));
			}
			SignedCms signedCms = new SignedCms();
			try
			{
				signedCms.Decode(input);
				// The message's own certificates serve as the extra store. With
				// verifySignatureOnly false, the signer's chain is also built and validated, so a
				// certificate that fails validation fails the check even when the signature bytes
				// match.
				signedCms.CheckSignature(new X509Certificate2Collection(signedCms.Certificates), verifySignatureOnly: false);
				return true;
			}
			catch (CryptographicException ex)
			{
				Utils.LOG(StringTable.StringLookup.GetString(28892), ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Same check as Verify, but the chain is built with the supplied certificate as the extra
		/// store instead of the embedded ones. Failures return false without logging.
		/// </summary>
		private bool VerifyWithCertificate(byte[] input, X509Certificate2 certificate)
		{
			if (input == null)
			{
				throw new ArgumentNullException(StringTable.StringLookup.GetString(28870));
			}
			if (certificate == null)
			{
				throw new ArgumentNullException(StringTable.StringLookup.GetString(28586));
			}
			SignedCms signedCms = new SignedCms();
			try
			{
				signedCms.Decode(input);
				signedCms.CheckSignature(new X509Certificate2Collection(certificate), verifySignatureOnly: false);
				return true;
			}
			catch (CryptographicException)
			{
				return false;
			}
		}
	}
}
