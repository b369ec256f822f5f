namespace PrivoRio.Token
{
    /// <summary>
    /// The chosen certificate as GetCertInfo answers it (JSON). In PrivoRio.Token so that it does not meet
    /// iTextSharp's CertificateInfo, which Pdf.cs (PrivoRio.Signatures) calls.
    /// </summary>
    public class CertificateInfo
    {
        /// <summary>
        /// With Json.NET's default settings these property names become the JSON keys exactly as
        /// written, so renaming a property changes its key.
        /// </summary>
        public string serial { get; set; }
        public string base64 { get; set; }
        public string subjectCN { get; set; }
        public string issuerCN { get; set; }
        public string validFrom { get; set; }
        public string validTo { get; set; }
        public string taxNumber { get; set; }

        /// <summary>
        /// This is the only constructor, so Json.NET can build the class only through it and
        /// matches each parameter to a key by name.
        /// </summary>
        public CertificateInfo(string serial, string base64, string subjectCN, string issuerCN, string validFrom, string validTo, string taxNumber)
        {
            this.serial = serial;
            this.base64 = base64;
            this.subjectCN = subjectCN;
            this.issuerCN = issuerCN;
            this.validFrom = validFrom;
            this.validTo = validTo;
            this.taxNumber = taxNumber;
        }
    }
}
