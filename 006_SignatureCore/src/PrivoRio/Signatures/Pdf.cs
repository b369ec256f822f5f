/*
 * Signs and verifies PDF documents held in memory as a byte array, reporting results as integer
 * codes rather than exceptions. The Sign overloads first get a certificate and check the input.
 * They may then show an advanced-options dialog, which can replace the settings and encrypt the
 * document. Finally they pass an open PdfReader to the core overload, which draws the visible
 * appearance with one of three builders and adds a detached CAdES signature, timestamped when a
 * TSA address is set. The instance keeps state between calls: data can be replaced by a retry or
 * by multi-page signing, textSize keeps the last size a PdfSigner set, and tempFontPath names an
 * extracted font that each Sign path deletes when it finishes. SignHashWithCryptoApi and SignMsg
 * sign raw bytes without any PDF handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using System.Reflection;

using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.html;

using System.IO;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.Drawing;

using iTextSharp.text.pdf.security;
using System.Security.Cryptography.Pkcs;
using Newtonsoft.Json;
using PrivoRio.Properties;

using PrivoRio.Common;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace PrivoRio.Signatures 
{
    /// <summary>
    /// Holds the document bytes in data; every signing result is written to an out parameter and
    /// the method returns a SIGNING_RESULT code.
    /// </summary>
    public class Pdf : Data
    {
        /// <summary>
        /// The three default colour parts give pure blue (0, 0, 255). The appearance builders use
        /// them when SigColorRGB is empty or cannot be parsed.
        /// </summary>
        private int defaultRed = 0;
        private int defaultGreen = 0;
        private int defaultBlue = (int)byte.MaxValue;
        private float imageX = 0;
        /// <summary>
        /// Vertical position of the image drawn by SetImageBackgroundAppearance. At 0 the image
        /// sits on the bottom edge of the signature box.
        /// </summary>
        private float imageY = 0;
        private float imageWidth = 100;
        private float imageHeight = 80;
        private int defaultPage = 1;
        /// <summary>
        /// Default font size in points. SetAppearance and SetAdvancedAppearance overwrite it with a
        /// positive signer.SigTextSize, and the new value stays on this instance for later calls.
        /// </summary>
        private int textSize = 9;
        /// <summary>
        /// Path of a font file extracted to the temp folder when no bundled font file exists. Both
        /// Sign methods delete the file in their finally blocks, and it stays empty until an
        /// extraction happens.
        /// </summary>
        private String tempFontPath = "";

        public Pdf() : base()
        {
        }
        public Pdf(byte[] data) : base()
        {
            this.data = data;
        }
        private byte[] dataBytes;
        public byte[] data
        {
            get
            {
                return this.dataBytes;
            }
            set
            {
                this.dataBytes = value;
            }
        }
        /// <summary>
        /// Drops the result code. The caller gets only the output bytes, which are null whenever
        /// signing did not succeed.
        /// </summary>
        public override byte[] Sign() { byte[] output; Sign(out output); return output; }
        /// <summary>
        /// Opens the document from data and checks every signature field in it. The reader is
        /// closed in finally whichever branch returns.
        /// </summary>
        public override int Verify()
        {
            PdfReader reader = new PdfReader(new MemoryStream(data));
            try
            {
                List<string> names = reader.AcroFields.GetSignatureNames();
                // Returns verifyNotFoundSig when there are no signature names and verifySuccess
                // only when every signature's own check passes; All stops at the first failure.
                // Example: two signatures where the second fails gives verifyFailed.
                return names.Count == 0 ? (int)VALIDATE_RESULT.verifyNotFoundSig : names.All(name => reader.AcroFields.VerifySignature(name).Verify()) ? (int)VALIDATE_RESULT.verifySuccess : (int)VALIDATE_RESULT.verifyFailed;
            }
            finally
            {
                reader.Close();
            }
        }
        /// <summary>
        /// Takes the certificate from CertificateHandle's Windows-store lookup and signs with no
        /// PdfSigner. The core overload therefore draws a visible default appearance on page 1.
        /// </summary>
        public int Sign(out byte[] output)
        {
            CertificateHandle ch = new CertificateHandle();
            X509Certificate2 certificate = ch.LoadCertificateFromWindowsStore();
            return Sign(out output, certificate, null);
        }
        /// <summary>
        /// Same as the parameterless path, except the certificate is looked up by serial number.
        /// </summary>
        public int Sign(out byte[] output, string serial)
        {
            CertificateHandle ch = new CertificateHandle();
            X509Certificate2 certificate = ch.GetCertificate(serial);
            return Sign(out output, certificate, null);
        }
        /// <summary>
        /// Checks the input in a fixed order: empty data gives sigBadInput, a missing certificate
        /// gives sigBadKey, and a certificate without a private key gives sigNotFoundPrvKey. Only
        /// after these checks is the PDF opened.
        /// </summary>
        public int Sign(out byte[] output, X509Certificate2 certificate, PdfSigner signer)
        {
            output = null;
            if (this.data == null || this.data.Length == 0)
            {
                Utils.LOG("ERROR", "Dữ liệu đầu vào\nĐọc dữ liệu từ: file chữ ký/ mass Data...");
                return (int)SIGNING_RESULT.sigBadInput;
            }
            if (certificate == null)
            {
                Utils.LOG("ERROR", "Không lấy được chứng thư");
                return (int)SIGNING_RESULT.sigBadKey;
            }
            if (certificate.PrivateKey == null)
            {
                Utils.LOG("ERROR", "Không lấy được khóa bí mật chứng thư");
                return (int)SIGNING_RESULT.sigNotFoundPrvKey;
            }
            PdfReader reader = null;

            // Converts the .NET certificate to a BouncyCastle certificate. The appearance builders
            // read the signer's CN from chain[0], and the chain holds only this one certificate.
            var chainConvert = new X509CertificateParser { };
            Org.BouncyCastle.X509.X509Certificate[] chain = new[]
            {
                chainConvert.ReadCertificate(certificate.RawData),
            };

            try
            {
                MemoryStream stream = new MemoryStream(this.data);
                // This static iTextSharp flag lets PdfReader open documents that carry
                // owner-password restrictions. It affects every reader in the process, not just
                // this one.
                iTextSharp.text.pdf.PdfReader.unethicalreading = true;
                reader = new PdfReader(stream);
                // Rejects a target page past the end of the document before any dialog is shown.
                // Example: signer.page 5 on a 3-page file returns sigPDFPageNumberNotAllow, and
                // SignMultiplePages relies on this code.
                if (signer != null && reader != null && signer.page > reader.NumberOfPages)
                {
                    Utils.LOG("ERROR", "Trang hiển thị chữ ký vượt số trang của tài liệu");
                    return (int)SIGNING_RESULT.sigPDFPageNumberNotAllow;
                }
                bool setAdvancedConfig = false;
                if (signer != null && signer.AdvancedCustom)
                {
                    // The dialog gets the open reader and the raw bytes, presumably so it can show
                    // the pages. The settings it returns replace signer only if the user applies
                    // them; otherwise sigUserCancel is returned.
                    signer.PdfReader = reader;
                    signer.pdfBytes = data;

                    PdfAdvancedOption sigConfig = new PdfAdvancedOption(signer);
                    sigConfig.ShowDialog();
                    setAdvancedConfig = sigConfig.IsApplyConfig;
                    if (setAdvancedConfig)
                    {
                        signer = sigConfig.GetSignatureConfig();
                        Utils.LOG("INFO", "Luu toa do vi tri chu ky\n" + signer.llx + "/" + signer.lly + "/" + signer.urx + "/" + signer.ury);
                        // When encryption is requested, the original bytes are encrypted with the
                        // chosen password. The result is reopened using that password, converted
                        // with Encoding.Default, and signed right away. A null result from
                        // SetPassword becomes sigPDFCantEncryptFile.
                        if (signer.IsEncyptFile)
                        {
                            byte[] sourceFile = SetPassword(data, signer.EncryptPassword);
                            if (sourceFile != null)
                            {
                                reader = new PdfReader(new MemoryStream(sourceFile), Encoding.Default.GetBytes(signer.EncryptPassword));
                                return this.Sign(reader, signer, chain, certificate, setAdvancedConfig, out output);
                            }
                            else
                            {
                                return (int)SIGNING_RESULT.sigPDFCantEncryptFile;
                            }
                        }
                    }
                    else
                    {
                        output = null;
                        return (int)SIGNING_RESULT.sigUserCancel;
                    }
                }
                // This is the common path. setAdvancedConfig tells the core overload whether to
                // use the advanced appearance built from the dialog settings.
                return Sign(reader, signer, chain, certificate, setAdvancedConfig, out output);
            }
            catch (Exception error)
            {
                Utils.LOG("ERROR", error.Message);
                // A failure whose message mentions "append" (in any letter case) triggers one
                // rebuild-and-retry. Any other exception returns sigSigningFailed.
                if (error.Message.ToLower().Contains("append")){


                    reader = null;
                    reader = new PdfReader(new MemoryStream(data));

                    using (MemoryStream ms = new MemoryStream())
                    {

                        PdfStamper stamp = new PdfStamper(reader, ms, '\x35');

                        PdfWriter writer = stamp.Writer;
                        // The rebuilt copy is written as PDF 1.5 with full compression.
                        // RemoveFields strips every form field from the reader, so the rebuilt
                        // document no longer carries any earlier signature fields.
                        writer.SetPdfVersion(iTextSharp.text.pdf.PdfWriter.PDF_VERSION_1_5);
                        writer.CompressionLevel = 9;

                        reader.RemoveFields();
                        reader.RemoveUnusedObjects();
                        stamp.Reader.RemoveUnusedObjects();
                        stamp.SetFullCompression();
                        stamp.Writer.SetFullCompression();
                        stamp.Close();

                        // data is replaced by the rebuilt bytes. The instance keeps the rewritten
                        // document even if the retry then fails.
                        data = ms.ToArray();
                    }

                    reader = new PdfReader(new MemoryStream(data));
                    // The retry passes false for the advanced flag, so the appearance comes from
                    // the image-background or default branch. This call catches its own
                    // exceptions, so a second failure returns a code instead of throwing.
                    return this.Sign(reader, signer, chain, certificate, false  ,out output);

                }
                return (int)SIGNING_RESULT.sigSigningFailed;
            }
            finally
            {
                // Closes whichever reader the variable holds last and removes any extracted temp
                // font. The core overload also does both, so they run again here after delegation.
                if (reader != null)
                {
                    reader.Close();
                }
                if(File.Exists(tempFontPath))
                {
                    File.Delete(tempFontPath);
                }
            }
        }
        /// <summary>
        /// Core signer. Its callers do the checks; this method builds the appearance, signs, and
        /// returns sigSuccess with the output, or an error code with output left null.
        /// </summary>
        public int Sign(PdfReader reader, PdfSigner signer, Org.BouncyCastle.X509.X509Certificate[] chain, X509Certificate2 certificate, bool signAdvanced, out byte[] output)
        {
            output = null;
            try
            {
                using (MemoryStream os = new MemoryStream())
                {
                    // Using CreateSignature with '\0' keeps the document's PDF version. Passing
                    // true for append writes the signature as an incremental update, so existing
                    // signatures stay intact.
                    using (PdfStamper stamp = PdfStamper.CreateSignature(reader, os, '\0', null,true))
                    {
                        PdfSignatureAppearance sap = stamp.SignatureAppearance;
                        // A null signer counts as visible. The choice is in this order: the
                        // advanced dialog settings first, then the image background, then the
                        // default text box.
                        if (signer == null || signer.SigVisible)
                        {
                            if (signAdvanced)
                            {
                                // The number of existing signatures picks the default grid slot in
                                // SetSignatureRectangle. That slot is used only when signer is
                                // null.
                                SetSignatureRectangle(sap, reader.AcroFields.GetSignatureNames().Count, chain, signer);
                                SetAdvancedAppearance(sap, chain, certificate, signer);
                            }
                            else if (signer != null && signer.SetImageBackground)
                            {
                                SetImageBackgroundAppearance(sap, chain, signer);
                            }
                            else
                            {
                                SetSignatureRectangle(sap, reader.AcroFields.GetSignatureNames().Count, chain, signer);
                                SetAppearance(sap, chain, signer);
                            }
                        }

                        int errorCode = (int)SIGNING_RESULT.sigSigningFailed;

                        // An empty PdfSigner stands in for null so its TSA properties can be read
                        // below. Whatever those hold decides whether a timestamp is requested.
                        if (signer == null)
                        {
                            signer = new PdfSigner();
                        }

                        errorCode = SignWithCertificate(sap, certificate, chain, DigestAlgorithm.SHA256, signer.TsaUrl, signer.TsaUsername, signer.TsaPassword);

                        // SignWithCertificate reports success as 1. Any other value goes straight
                        // back to the caller with output still null.
                        if (errorCode != 1)
                        {
                            return errorCode;
                        }
                        // SignDetached has already finished writing the signed revision into os,
                        // so the bytes are complete before the stamper is disposed.
                        output = os.ToArray();
                        return (int)SIGNING_RESULT.sigSuccess;
                    }
                }
            }
            catch (Exception error)
            {
                Utils.LOG("ERROR", error.Message);
                return (int)SIGNING_RESULT.sigSigningFailed;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                if (File.Exists(tempFontPath))
                {
                    File.Delete(tempFontPath);
                }
            }
        }
        /// <summary>
        /// Wraps the certificate's private key in an X509Certificate2Signature using the digest
        /// name, such as "SHA256". It then adds a detached CAdES signature whose certificate list
        /// holds only the signer certificate. Returns 1 on success, 11 when the exception message
        /// mentions a serial number, subject name or NoSuchAlgorithmException, and sigSigningFailed
        /// otherwise.
        /// </summary>
        private int SignWithCertificate(PdfSignatureAppearance sap, X509Certificate2 certificate, Org.BouncyCastle.X509.X509Certificate[] chain, DigestAlgorithm digestAlgorithm, string tsaUrl, string tsaUser, string tsaPass)
        {
            try
            {
                List<Org.BouncyCastle.X509.X509Certificate> otherCerts = new List<Org.BouncyCastle.X509.X509Certificate>();
                var xChain = new X509CertificateParser { };
                IExternalSignature pkisig = new X509Certificate2Signature(certificate, digestAlgorithm.ToString());
                otherCerts.Add(xChain.ReadCertificate(certificate.RawData));

                ITSAClient tsaClient = null;

                if (!String.IsNullOrEmpty(tsaUrl))
                {
                    // The TSA client is created only for a non-empty address. 4096 is its token
                    // size estimate, and the timestamp request uses SHA-256.
                    tsaClient = new TSAClientBouncyCastle(tsaUrl, tsaUser, tsaPass, 4096, "SHA-256");
                }

                // Passing null for the CRL and OCSP clients means no revocation data is embedded.
                // An estimated size of 0 lets iTextSharp work out how much space to reserve for
                // the signature.
                MakeSignature.SignDetached(sap, pkisig, otherCerts, null, null, tsaClient, 0, CryptoStandard.CADES);
            }
            catch (Exception error)
            {
                Utils.LOG(Constants.LOG_INFO, error.Message);
                if (error.Message.Contains("serial number")
                    || error.Message.Contains("subject name")
                    || error.Message.Contains("NoSuchAlgorithmException"))
                {
                    return 11;
                }
                return (int)SIGNING_RESULT.sigSigningFailed;
            }
            return 1;
        }
        /// <summary>
        /// Signs once per entry in signer.PagesArray. Each pass changes signer.page and goes
        /// through the full Sign path, including the dialog when AdvancedCustom is set. signer must
        /// be non-null.
        /// </summary>
        public int SignMultiplePages(out byte[] output, X509Certificate2 certificate, PdfSigner signer)
        {
            output = null;
            if (signer.PagesArray == null || signer.PagesArray.Length == 0)
            {
                return (int)SIGNING_RESULT.sigMultiplePagesNotfound;
            }
            try
            {
                byte[] tempOut = null;
                int count = 0;
                // After each success, data is replaced by the new output, so the next signature is
                // added on top of the previous one.
                foreach (int page in signer.PagesArray)
                {
                    signer.page = page;
                    int result = Sign(out tempOut, certificate, signer);
                    if (result != 0)
                    {
                        // A page out of range after at least one success counts as success, and
                        // output keeps the last good document. Example: pages {1, 2, 9} on a
                        // 3-page file gives two signatures and sigSuccess. An out-of-range first
                        // page returns the error.
                        if (result == (int)SIGNING_RESULT.sigPDFPageNumberNotAllow && count > 0)
                        {
                            result = (int)SIGNING_RESULT.sigSuccess;
                        }
                        return result;
                    }
                    else
                    {
                        count++;
                        data = tempOut;
                        output = tempOut;
                    }
                }
                return (int)SIGNING_RESULT.sigSuccess;
            }
            catch (Exception error)
            {
                Utils.LOG("ERROR", error.Message);
            }
            return (int)SIGNING_RESULT.sigUnknow;
        }


        /// <summary>
        /// Signs content through the CryptoAPI wrappers in Crypto. It gets the certificate's key
        /// provider, trying one key spec and then the other, and hashes the content in 4096-byte
        /// chunks. CryptSignHash is called twice: first to learn the length, then to fill the
        /// buffer.
        /// </summary>
        private byte[] SignHashWithCryptoApi(X509Certificate2 certificate, byte[] content)
        {
            IntPtr provider = IntPtr.Zero;
            bool mustRelease = false;
            IntPtr hash = IntPtr.Zero;
            byte[] signature = null;
            try
            {
                IntPtr handle = certificate.Handle;
                int keySpec = 2;
                if (!Crypto.CryptAcquireCertificatePrivateKey(handle, 7, IntPtr.Zero, ref provider, ref keySpec, ref mustRelease))
                {
                    keySpec = 1;
                    if (!Crypto.CryptAcquireCertificatePrivateKey(handle, 7, IntPtr.Zero, ref provider, ref keySpec, ref mustRelease))
                    {
                        throw new CryptographicException(Marshal.GetLastWin32Error());
                    }
                }
                if (!Crypto.CryptCreateHash(provider, 32772, IntPtr.Zero, 0, ref hash))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                MemoryStream memoryStream = new MemoryStream(content);
                byte[] buffer = new byte[4096];
                int read;
                while ((read = memoryStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    if (!Crypto.CryptHashData(hash, buffer, read, 0))
                    {
                        throw new CryptographicException(Marshal.GetLastWin32Error());
                    }
                }
                int signatureLength = 0;
                if (!Crypto.CryptSignHash(hash, keySpec, null, 0, null, ref signatureLength))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                signature = new byte[signatureLength];
                if (!Crypto.CryptSignHash(hash, keySpec, null, 0, signature, ref signatureLength))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                // CryptoAPI returns signatures in little-endian order. Reversing the bytes gives
                // the big-endian order that standard formats expect.
                Array.Reverse(signature);
            }
            finally
            {
                // The hash handle is always destroyed. The provider is released only when the
                // acquire call set mustRelease. A failed cleanup throws from finally.
                if (hash != IntPtr.Zero && !Crypto.CryptDestroyHash(hash))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                if (mustRelease && provider != IntPtr.Zero && !Crypto.CryptReleaseContext(provider, 0))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
            }
            return signature;
        }
        /// <summary>
        /// Builds a CMS SignedData over msg. With detached set, the content is left out of the
        /// encoding. Only the signer's own certificate is included, and silent mode is requested
        /// for the key access.
        /// </summary>
        public static byte[] SignMsg(byte[] msg, X509Certificate2 signerCert, bool detached)
        {
            SignedCms cms = new SignedCms(new ContentInfo(msg), detached);
            CmsSigner cmsSigner = new CmsSigner(signerCert);
            cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
            cms.ComputeSignature(cmsSigner, true);
            return cms.Encode();
        }
        /// <summary>
        /// Gives the height that keeps the image's aspect ratio at a given width. Example: a
        /// 200x100 image at width 150 gives 75.
        /// </summary>
        private float HeightForWidth(float width, float height, float target)
        {
            return target * (height / width);
        }
        /// <summary>
        /// Gives the width that keeps the aspect ratio at a given height. Example: a 200x100 image
        /// at height 60 gives 120.
        /// </summary>
        private float WidthForHeight(float width, float height, float target)
        {
            return target * (width / height);
        }
        /// <summary>
        /// Parses "H:m:s d/M/y", with the time first, then one space, then the date, and builds a
        /// DateTime from those six numbers. Any other shape returns DateTime.Now. So does a parse
        /// or range error, which is logged first.
        /// </summary>
        public DateTime ConvertStringToDateTime(string SigningTime)
        {
            try
            {
                string[] arrSign = SigningTime.Split(' ');
                if (arrSign.Length > 1)
                {
                    string[] arrHour = arrSign[0].Split(':');
                    if (arrHour.Length > 2)
                    {
                        int h = int.Parse(arrHour[0]);
                        int min = int.Parse(arrHour[1]);
                        int s = int.Parse(arrHour[2]);
                        int day;
                        int month;
                        int y;
                        string[] arrday = arrSign[1].Split('/');
                        if (arrday.Length > 2)
                        {
                            day = int.Parse(arrday[0]);
                            month = int.Parse(arrday[1]);
                            y = int.Parse(arrday[2]);
                            return new DateTime(y, month, day, h, min, s);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                Utils.LOG("ERROR", error.Message);
            }
            return DateTime.Now;
        }
        /// <summary>
        /// Builds the default text appearance. The signer name is the certificate CN unless
        /// signer.Signer overrides it. The time is now unless signer.SigningTime parses, and the
        /// description comes from signer.Description.
        /// </summary>
        private void SetAppearance(PdfSignatureAppearance sap, IList<Org.BouncyCastle.X509.X509Certificate> chain, PdfSigner signer)
        {
            sap.SignDate = DateTime.Now;
            string subject;
            string contact = "";
            subject = CertificateInfo.GetSubjectFields(chain[0]).GetField("CN");
            DateTime signingTime = sap.SignDate;
            if (signer != null)
            {
                if (signer.Signer != null)
                {
                    subject = signer.Signer;
                }
                if(signer.SigningTime != null)
                {
                    signingTime = ConvertStringToDateTime(signer.SigningTime);
                }
                if (signer.Description != null)
                {
                    contact = signer.Description;
                }
            }
            // Looks for the font beside the entry assembly, or beside this assembly when there is
            // no entry assembly. When it is missing, the bundled font is written to a uniquely
            // named temp file and recorded in tempFontPath for deletion.
            string fontPath = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location) + "\\fonts\\MyTimeNew.ttf";
            Utils.LOG("ERROR", fontPath);
            iTextSharp.text.Font font = null;
            if (!File.Exists(fontPath))
            {
                byte[] content = Resources.GetSignatureFont();
                string tempFont = Path.GetTempPath() + Guid.NewGuid().ToString() + ".ttf";
                FileUtils.WriteFileFromByte(content, tempFont);
                fontPath = tempFont;
                tempFontPath = tempFont;
            }
            if (File.Exists(fontPath) == true)
            {
                Utils.LOG("ERROR", "font file exist");
                if (signer != null && signer.SigTextSize > 0)
                {
                    this.textSize = signer.SigTextSize;
                }
                int r = this.defaultRed;
                int b = this.defaultBlue;
                int g = this.defaultGreen;
                BaseColor color;
                try
                {
                    if (signer != null && !String.IsNullOrEmpty(signer.SigColorRGB))
                    {
                        // Colour is given as "r,g,b", so "255,0,0" gives red. A different number
                        // of parts keeps default blue, and a non-integer part is caught and also
                        // resets to blue.
                        string[] arrcolor = signer.SigColorRGB.Split(',');
                        if (arrcolor.Length == 3)
                        {
                            r = int.Parse(arrcolor[0]);
                            g = int.Parse(arrcolor[1]);
                            b = int.Parse(arrcolor[2]);
                        }
                    }
                }
                catch (Exception error)
                {
                    Utils.LOG("ERROR", "Error sing color text.");
                    Utils.LOG("ERROR", error.Message);
                    r = this.defaultRed;
                    b = this.defaultBlue;
                    g = this.defaultGreen;                    
                }
                color = new BaseColor(r, g, b);
                // The Identity-H encoding with embedding lets any Unicode text, including
                // Vietnamese diacritics, show. Turning subsetting off embeds the whole font
                // instead of only the glyphs used.
                font = iTextSharp.text.FontFactory.GetFont(fontPath, "Identity-H", true, (float)(textSize), 0, color);
                font.Size = textSize;
                font.BaseFont.Subset = false;
                sap.Layer2Font = font;
                // OnlyDescription shows just the description. An empty CN gives the date and
                // description on one line. Otherwise there are three lines: the signer, the date,
                // and the description.
                if (signer != null && signer.OnlyDescription)
                {
                    sap.Layer2Text = contact;
                }
                else if (subject.Equals(""))
                {
                    sap.Layer2Text = String.Format("Kí ngày: {0:dd/MM/yyyy HH:mm:ss} {1}", signingTime, contact);
                }
                else
                {
                    sap.Layer2Text = String.Format("Được kí bởi: {0}\r\nKí ngày: {1:dd/MM/yyyy HH:mm:ss}\r\n{2}", subject, signingTime, contact);
                }
                Utils.LOG("ERROR", "sap.Layer2Text: " + sap.Layer2Text);
            }
            else
            {
                // When no font file could be found, the same text rules apply but the iTextSharp
                // default font is used.
                if (signer != null && signer.OnlyDescription)
                {
                    sap.Layer2Text = contact;
                }
                else if (subject.Equals(""))
                {
                    sap.Layer2Text = String.Format("Kí ngày: {0:dd/MM/yyyy HH:mm:ss} {1}", signingTime, contact);
                }
                else
                {
                    sap.Layer2Text = String.Format("Được kí bởi: {0}\r\nKí ngày: {1:dd/MM/yyyy HH:mm:ss}\r\n{2}", subject, signingTime, contact);
                }
            }
            // A base64 image adds a graphic beside the text. If decoding or loading the image
            // fails, the appearance falls back to text only.
            if (signer != null && signer.ImageBase64 != null)
            {
                sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                try
                {
                    iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(Convert.FromBase64String(signer.ImageBase64));
                    sap.SignatureGraphic = image;
                }
                catch(Exception error)
                {
                    Utils.LOG("ERROR", error.Message);
                    sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                }
            }
            else
            {
                sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
            }
            // Acro6Layers is enabled only when a signer is given with ValidationOption false. With
            // a null signer it stays off.
            if (signer != null && !signer.ValidationOption)
            {
                sap.Acro6Layers = true;
            }
            else
            {
                sap.Acro6Layers = false;
            }
        }
        /// <summary>
        /// Builds the text from the dialog settings by joining the visible parts with ", ": the
        /// signer name, then the position, then the email, then the date only. The font is looked
        /// up under the roaming AppData folder. signer.SigType is read without a null check, so
        /// callers must pass a signer.
        /// </summary>
        private void SetAdvancedAppearance(PdfSignatureAppearance sap, IList<Org.BouncyCastle.X509.X509Certificate> chain, X509Certificate2 certificate, PdfSigner signer)
        {
            sap.SignDate = DateTime.Now;
            string contact = "";
            string subject = "";
            subject = CertificateInfo.GetSubjectFields(chain[0]).GetField("CN");
            DateTime signingTime = sap.SignDate;

            if (signer != null)
            {
                if (signer.SigSignerVisible)
                {
                    if (signer.Signer != null)
                    {
                        subject = signer.Signer;
                    }
                    contact = "Ký bởi: " + subject;
                }
                if (signer.SigPositionVisible)
                {
                    string position = null;
                    if (signer.SignerPosition != null)
                    {
                        position = signer.SignerPosition;
                    }
                    else
                    {
                        // Without an explicit position, the value is taken from any "T=" part of
                        // the certificate subject name. If there are several, the last one wins.
                        string[] fields = (certificate.SubjectName.Name).Split(',');
                        foreach (string item in fields)
                        {
                            if (item.Trim().StartsWith("T="))
                            {
                                string[] arrPosition = item.Trim().Split('=');
                                if (arrPosition.Length > 1)
                                {
                                    position = arrPosition[1];
                                }
                            }
                        }
                    }
                    if (position != null)
                    {
                        contact = contact + ", Chức vụ: " + position;
                    }
                }
                if (signer.SigEmailVisible)
                {
                    string email = null;
                    var ext = certificate.Extensions.GetEnumerator();
                    while (ext.MoveNext())
                    {
                        var extension = ext.Current;
                        var ext2 = new AsnEncodedData(extension.Oid, extension.RawData);
                        // Reads one certificate extension by OID. The text after its first '=' is
                        // taken, and any "MAIL:" prefix and line breaks are removed.
                        if (extension.Oid.Value.ToString().Equals("2.16.704.1.113741.1.1.1.7.65268.2.2"))
                        {
                            string[] arrEmail = ext2.Format(true).Split('=');
                            if (arrEmail.Length > 1)
                            {
                                email = arrEmail[1].Replace("MAIL:", "").Replace("\r\n", "");
                            }
                        }
                    }
                    if (email != null)
                    {
                        contact = contact + ", Địa chỉ email: " + email;
                    }
                }
                if (signer.SigSigningTimeVisible)
                {
                    if (signer.SigningTime != null)
                    {
                        signingTime = ConvertStringToDateTime(signer.SigningTime);
                    }
                    contact = contact + ", Ngày ký: " + signingTime.ToString("dd/MM/yyyy");
                }
            }
            string fontPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\fonts\\MyTimeNew.ttf";
            Utils.LOG("ERROR", fontPath);
            iTextSharp.text.Font font = null;
            if (File.Exists(fontPath) == false)
            {
                byte[] content = Resources.GetSignatureFont();
                string tempFont = Path.GetTempPath() + Guid.NewGuid().ToString() + ".ttf";
                FileUtils.WriteFileFromByte(content, tempFont);
                fontPath = tempFont;
                tempFontPath = tempFont;
            }
            if (File.Exists(fontPath) == true)
            {
                Utils.LOG("ERROR", "font file exist");
                if (signer != null && signer.SigTextSize > 0)
                {
                    this.textSize = signer.SigTextSize;
                }
                int r = this.defaultRed;
                int b = this.defaultBlue;
                int g = this.defaultGreen;
                BaseColor color;
                try
                {
                    if (signer != null && !String.IsNullOrEmpty(signer.SigColorRGB))
                    {
                        string[] arrcolor = signer.SigColorRGB.Split(',');
                        if (arrcolor.Length == 3)
                        {
                            r = int.Parse(arrcolor[0]);
                            g = int.Parse(arrcolor[1]);
                            b = int.Parse(arrcolor[2]);
                        }
                    }
                }
                catch (Exception error)
                {
                    Utils.LOG("ERROR", "Error sing color text.");
                    Utils.LOG("ERROR", error.Message);
                    r = this.defaultRed;
                    b = this.defaultBlue;
                    g = this.defaultGreen;
                }
                color = new BaseColor(r, g, b);
                font = iTextSharp.text.FontFactory.GetFont(fontPath, "Identity-H", true, (float)(textSize), 0, color);
                font.Size = textSize;
                font.BaseFont.Subset = false;
                sap.Layer2Font = font;
            }
            // DescOnly shows text only. ImgAndDesc falls back to text only if the image fails to
            // load. ImgOnly shows the graphic alone, and an image failure there is only logged.
            switch (signer.SigType)
            {
                case PDF_SIG_TYPE.DescOnly:
                    sap.Layer2Text = contact;
                    sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                    break;
                case PDF_SIG_TYPE.ImgAndDesc:
                    sap.Layer2Text = contact;
                    sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                    try
                    {
                        iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(Convert.FromBase64String(signer.ImageBase64));
                        sap.SignatureGraphic = image;
                    }
                    catch (Exception error)
                    {
                        Utils.LOG("ERROR", error.Message);
                        sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                    }
                    break;
                case PDF_SIG_TYPE.ImgOnly:
                    sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC;
                    try
                    {
                        iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(Convert.FromBase64String(signer.ImageBase64));
                        sap.SignatureGraphic = image;
                    }
                    catch (Exception error)
                    {
                        Utils.LOG("ERROR", error.Message);
                    }
                    break;
                default: break;
            }
            if (signer != null && !signer.ValidationOption)
            {
                sap.Acro6Layers = true;
            }
            else
            {
                sap.Acro6Layers = false;
            }
        }
        /// <summary>
        /// Without a signer, boxes are placed 150x75 on page 1 in a grid five wide, chosen by the
        /// count of existing signatures. Example: 7 existing gives x1 = 120*2 = 240 and y1 = 45*1 =
        /// 45, so the box is (240,45)-(390,120). A signer replaces the coordinates and the page
        /// entirely.
        /// </summary>
        private void SetSignatureRectangle(PdfSignatureAppearance sap,  int size, IList<Org.BouncyCastle.X509.X509Certificate> chain, PdfSigner signer)
        {
            string subject = CertificateInfo.GetSubjectFields(chain[0]).GetField("CN");
            int subjectLength = subject.Length;
            float x1 = 120 * (size % 5);
            float y1 = 45 * (size / 5);
            float x2 = x1 + 150f;
            float y2 = y1 + 75f;
            int page = 1;
            if (signer != null)
            {
                x1 = signer.llx;
                y1 = signer.lly;
                x2 = signer.urx;
                y2 = signer.ury;
                page = signer.page;
            }
            try
            {
                sap.SetVisibleSignature(new iTextSharp.text.Rectangle(x1, y1, x2, y2), page, null);
            }
            catch (Exception error)
            {
                Utils.LOG("ERROR", error.Message);
                sap.SetVisibleSignature(new iTextSharp.text.Rectangle(x1, y1, x2, y2), 1, null);
            }
        }

        /// <summary>
        /// Draws an image centred in the box, with two lines of text over it, directly on layer 2.
        /// The font must exist under AppData, or FileNotFoundException is thrown; Sign's catch
        /// turns that into sigSigningFailed. With no image, only the box is set.
        /// </summary>
        private void SetImageBackgroundAppearance(PdfSignatureAppearance sap, IList<Org.BouncyCastle.X509.X509Certificate> chain, PdfSigner signer)
        {
            // set sign area
            sap.SetVisibleSignature(new iTextSharp.text.Rectangle(signer.llx, signer.lly, signer.urx, signer.ury), signer.page, null);
            if (!string.IsNullOrEmpty(signer.ImageBase64))
            {
                string fontPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\fonts\\MyTimeNew.ttf";
                if (!File.Exists(fontPath))
                {
                    throw new FileNotFoundException("Không tìm thấy font chữ", fontPath);
                }

                // font for image
                iTextSharp.text.Font baseFont = null;
                baseFont = iTextSharp.text.FontFactory.GetFont(fontPath,
                 "Identity-H", true, textSize, iTextSharp.text.Font.BOLD, iTextSharp.text.BaseColor.BLUE);
                if (signer.SigTextSize > 0)
                {
                    baseFont.Size = signer.SigTextSize;
                }else
                {
                    baseFont.Size = textSize;
                }
                baseFont.BaseFont.Subset = false;
                sap.Layer2Font = baseFont;
                // Unlike the other builders, this one copies ValidationOption into Acro6Layers
                // unchanged.
                sap.Acro6Layers = signer.ValidationOption;
                iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(Convert.FromBase64String(signer.ImageBase64));
                // The image is fitted inside both limits while keeping its aspect ratio. Example:
                // a 200x100 image in a 150x60 box gives fitWidth 120 and fitHeight 75, and
                // ScaleToFit scales by 0.6 to 120x60.
                float fitWidth = WidthForHeight(img.Width, img.Height, signer.ury - signer.lly);
                float fitHeight = HeightForWidth(img.Width, img.Height, signer.urx - signer.llx);
                img.ScaleToFit(fitWidth, fitHeight);
                // Centres the image horizontally using fitWidth. In the example, (150-120)/2
                // places it at x = 15.
                float x = (signer.urx - signer.llx - fitWidth) / 2;
                img.SetAbsolutePosition(x, imageY);
                sap.GetLayer(2).AddImage(img);

                sap.GetLayer(2).BeginText();
                //Set Font Color
                int r = defaultRed;
                int b = defaultBlue;
                int g = defaultGreen;
                try
                {
                    if (!String.IsNullOrEmpty(signer.SigColorRGB))
                    {
                        string[] arrcolor = signer.SigColorRGB.Split(',');
                        if (arrcolor.Length == 3)
                        {
                            r = int.Parse(arrcolor[0]);
                            g = int.Parse(arrcolor[1]);
                            b = int.Parse(arrcolor[2]);
                        }
                    }
                }
                catch (Exception error)
                {
                    Utils.LOG("ERROR", "Error sing color text.");
                    Utils.LOG("ERROR", error.Message);
                    r = defaultRed;
                    b = defaultBlue;
                    g = defaultGreen;
                }
                sap.GetLayer(2).SetRGBColorFill(r, g, b);
                sap.GetLayer(2).SetFontAndSize(baseFont.BaseFont, baseFont.Size);
                string subject;
                DateTime signingTime;
                subject = CertificateInfo.GetSubjectFields(chain[0]).GetField("CN");
                signingTime = sap.SignDate;
                if (signer != null)
                {
                    if (signer.Signer != null)
                    {
                        subject = signer.Signer;
                    }
                    if (signer.SigningTime != null)
                    {
                        signingTime = ConvertStringToDateTime(signer.SigningTime);
                    }
                }

                // Text starts 5 points from the left. The first line sits at two-thirds of the box
                // height (40 in a 60-high box) and the second 20 points lower.
                sap.GetLayer(2).ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Ký bởi: " + subject, 5f, ((signer.ury - signer.lly) * 2 / 3), 0);

                string date = String.Format("Ngày Ký: {0:dd/MM/yyyy HH:mm:ss}", signingTime);
                sap.GetLayer(2).ShowTextAligned(PdfContentByte.ALIGN_LEFT, date, 5f, ((signer.ury - signer.lly) * 2 / 3 - 20), 0);
                sap.GetLayer(2).EndText();
            }
        }

        /// <summary>
        /// Encrypts the document so that one password serves as both the user and the owner
        /// password. The strength flag set to true selects 128-bit encryption. The result goes
        /// through a temp file that is always deleted, and any error is logged and returns null.
        /// </summary>
        public byte[] SetPassword(byte[] input, string passWord)
        {
            byte[] output = null;
            var pdfTemp = Path.GetTempFileName();
            try
            {
                using (Stream inputImageStream = new MemoryStream(input))
                using (Stream outputImageStream = new FileStream(pdfTemp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    PdfEncryptor.Encrypt(new PdfReader(inputImageStream), outputImageStream, true, passWord, passWord, 2052);
                }
                output = FileUtils.ReadFileToByte(pdfTemp);
            }
            catch (Exception error)
            {
                Utils.LOG("ERROR", error.Message);
            }
            finally
            {
                if (File.Exists(pdfTemp))
                {
                    try
                    {
                        File.Delete(pdfTemp);
                    }
                    catch (Exception error)
                    {
                        Utils.LOG("ERROR", error.Message);
                    }
                }
            }
            return output;
        }
    }
}
