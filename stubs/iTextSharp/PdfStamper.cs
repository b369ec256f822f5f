// Stand-in for iTextSharp 5's PdfStamper, PdfWriter and PdfEncryptor (not served here): only the members SignatureCore calls.
// CreateSignature(..., true) appends (see PdfUpdate); a plain stamper and the encryptor rewrite the document with PDFsharp 6.2.4.
using System;
using System.IO;
using PdfSharp.Pdf;

namespace iTextSharp.text.pdf
{
    public class PdfStamper : IDisposable
    {
        internal readonly PdfReader reader;
        internal readonly Stream os;
        internal bool signed;
        private readonly PdfSignatureAppearance sap;
        private readonly PdfWriter writer;
        private bool closed;

        public PdfStamper(PdfReader reader, Stream os, char pdfVersion) : this(reader, os, pdfVersion, false)
        {
        }

        private PdfStamper(PdfReader reader, Stream os, char pdfVersion, bool signature)
        {
            if (!reader.ownerAccess && !PdfReader.unethicalreading)
            {
                throw new UnauthorizedAccessException("PdfReader not opened with owner password");
            }
            this.reader = reader;
            this.os = os;
            writer = new PdfWriter(reader.doc);
            if (pdfVersion != '\0')
            {
                writer.SetPdfVersion(pdfVersion);
            }
            sap = signature ? new PdfSignatureAppearance(this) : null;
        }

        // Only append mode: the signature goes into an incremental update after the original bytes.
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            if (!append)
            {
                throw new NotSupportedException("Only append mode is supported.");
            }
            return new PdfStamper(reader, os, '\0', true);
        }

        public PdfSignatureAppearance SignatureAppearance
        {
            get { return sap; }
        }

        public PdfWriter Writer
        {
            get { return writer; }
        }

        public PdfReader Reader
        {
            get { return reader; }
        }

        public void SetFullCompression()
        {
            writer.SetFullCompression();
        }

        // A plain stamper writes the whole document; a signing one has written it in MakeSignature.SignDetached.
        public void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            if (sap == null)
            {
                reader.doc.Save(os, false);
            }
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class PdfWriter
    {
        public const char PDF_VERSION_1_5 = '5';
        private readonly PdfDocument doc;

        internal PdfWriter(PdfDocument doc)
        {
            this.doc = doc;
        }

        public void SetPdfVersion(char version)
        {
            doc.Version = 10 + (version - '0');
        }

        // 0-9 as zlib's levels.
        public int CompressionLevel
        {
            set { doc.Options.FlateEncodeMode = value >= 9 ? PdfFlateEncodeMode.BestCompression : value <= 1 ? PdfFlateEncodeMode.BestSpeed : PdfFlateEncodeMode.Default; }
        }

        public void SetFullCompression()
        {
            doc.Options.NoCompression = false;
            doc.Options.CompressContentStreams = true;
        }
    }

    public static class PdfEncryptor
    {
        // strength: true 128-bit RC4, false 40-bit; permissions as iText's ALLOW_* bits (PDF's /P).
        public static void Encrypt(PdfReader reader, Stream os, bool strength, string userPassword, string ownerPassword, int permissions)
        {
            PdfDocument doc = reader.doc;
            if (strength)
            {
                doc.SecurityHandler.SetEncryptionToV2With128Bits();
            }
            else
            {
                doc.SecurityHandler.SetEncryptionToV1();
            }
            doc.SecuritySettings.UserPassword = userPassword;
            doc.SecuritySettings.OwnerPassword = ownerPassword;
            doc.SecuritySettings.PermitPrint = (permissions & 4) != 0;
            doc.SecuritySettings.PermitModifyDocument = (permissions & 8) != 0;
            doc.SecuritySettings.PermitExtractContent = (permissions & 16) != 0;
            doc.SecuritySettings.PermitAnnotations = (permissions & 32) != 0;
            doc.SecuritySettings.PermitFormsFill = (permissions & 256) != 0;
            doc.SecuritySettings.PermitAssembleDocument = (permissions & 1024) != 0;
            doc.SecuritySettings.PermitFullQualityPrint = (permissions & 2048) != 0;
            doc.Save(os, false);
        }
    }
}
