namespace PrivoRio.Signatures
{
    /// <summary>
    /// Plain settings holder with no checks. Null, empty or conflicting values are kept exactly as
    /// given. The string defaults mentioned in the notes below are not assigned in this class; only
    /// DsSignature and ValidateBefore start as false, the language default.
    /// </summary>
    public class XmlSigner
    {
        /// <summary>
        /// Xác định tên của Phần tử cha trong đó chứa phần tử con sẽ được ký.
        /// Nếu để trống, mặc định lấy toàn bộ xpath của nút được ký làm Xpath của phần tử cha. Vì vậy cần đặc biệt lưu ý đến tham số này khi sử dụng.
        /// </summary>
        public string ParrentTagSigning { get; set; }
        public string TagSigning { get; set; }
        /// <summary>
        /// Xác định tên phần tử mà người dùng muốn ký.
        /// Lưu ý: Ký vào phần tử BODY
        /// </summary>
        public string NodeToSign { get; set; }
        /// <summary>
        /// Xác định tên phần tử XML cha chứa chữ ký (phần tử ký)
        /// Mặc định là DONVIID được đặt nằm dưới phần tử DOCUMENT_SIGNS
        /// </summary>
        public string TagSaveResult { get; set; }
        /// <summary>
        /// Xác định xpath của các phần tử cần ký. nếu để “”, mặc định là document
        /// </summary>
        public string NameXPathFilter { get; set; }
        /// <summary>
        /// XAC định tên được đặt ID trong phần tử XML của chữ ký (phần tử ký).
        /// </summary>
        public string NameIDTimeSignature { get; set; }
        /// <summary>
        /// Xác định có hay không ký phần tử ds:Signature. Mặc định false -> Ký Enveloped
        /// </summary>
        public bool DsSignature { get; set; }
        /// <summary>
        /// Xác định tên phần tử XML chứa loại chữ ký.
        /// </summary>
        public string SigningType { get; set; }
        /// <summary>
        /// Xác định tên phần tử XML chứa thời gian do server trả về.
        /// </summary>
        public string SigningTime { get; set; }
        public string CertificateSerial { get; set; }
        /// <summary>
        /// This and SignatureMethod are free text. Nothing here limits them to a known set of
        /// algorithm names.
        /// </summary>
        public string DigestMethod { get; set; }
        public string SignatureMethod { get; set; }
        /// <summary>
        /// Kiểm tra lại trước khi ký có tồn tại nút cần ký hay không
        /// </summary>
        public bool ValidateBefore { get; set; }
    }
}
