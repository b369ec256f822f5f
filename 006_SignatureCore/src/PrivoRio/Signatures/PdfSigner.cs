/*
 * Holds the settings for one PDF signing job: target page and box coordinates, appearance text and
 * image options, timestamp server credentials, encryption choice, and the document source as a
 * reader, stream or byte array. Clone lets a caller derive a variant of a configured job.
 */
using iTextSharp.text.pdf;
using System.IO;

namespace PrivoRio.Signatures
{
    public class PdfSigner
    {
        /// <summary>
        /// Defaults are page 1, box coordinates 0, 0, 150, 75, no encryption and a visible
        /// signature; all other properties keep their type defaults.
        /// </summary>
        public PdfSigner()
        {
            page = 1;
            llx = 0;
            lly = 0;
            urx = 150;
            ury = 75;
            IsEncyptFile = false;
            SigVisible = true;
        }
        public int page { get; set; }
        public int llx { get; set; }
        public int lly { get; set; }
        public int urx { get; set; }
        public int ury { get; set; }
        public string Signer { get; set; }
        public string SignerPosition { get; set; }
        public string SigningTime { get; set; }
        public string Description { get; set; }
        public string ImageBase64 { get; set; }
        public string ImageResizeBase64 { get; set; }
        public bool OnlyDescription { get; set; }
        public bool ValidationOption { get; set; }
        public bool SetImageBackground { get; set; }
        public string SigColorRGB { get; set; }
        public int SigTextSize { get; set; }
        public int[] PagesArray { get; set; }
        public string CertificateSerial { get; set; }
        public string TsaUrl { get; set; }
        public string TsaUsername { get; set; }
        public string TsaPassword { get; set; }
        public bool AdvancedCustom { get; set; }
        public PDF_SIG_TYPE SigType { get; set; }
        public bool IsEncyptFile { get; set; }
        public string EncryptPassword { get; set; }
        public bool SigVisible { get; set; }
        public bool SigSignerVisible { get; set; }
        public bool SigEmailVisible { get; set; }
        public bool SigPositionVisible { get; set; }
        public bool SigSigningTimeVisible { get; set; }
        /// <summary>
        /// These three hold references, so every Clone of this object points at the same reader,
        /// stream and bytes.
        /// </summary>
        public PdfReader PdfReader { get; set; }
        public MemoryStream InputStream { get; set; }
        public byte[] pdfBytes { get; set; }
        /// <summary>
        /// MemberwiseClone copies shallowly: reassigning a property on the copy leaves the original
        /// alone, but changing elements of PagesArray or pdfBytes shows in both objects.
        /// </summary>
        public PdfSigner Clone()
        {
            return (PdfSigner)this.MemberwiseClone();
        }
    }
}
