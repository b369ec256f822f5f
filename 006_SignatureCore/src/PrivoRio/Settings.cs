namespace PrivoRio
{
    /// <summary>
    /// Where PdfAdvancedOption keeps its last settings: AppData + APP_DATA_FOLDER + FILE_PDF_OPTION_CONFIG
    /// (the SignatureCore folder beside the log and the PKCS#11 settings; Windows separators as the callers write paths).
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Both constants begin with a backslash, so plain concatenation with the AppData path
        /// gives AppData\SignatureCore\PdfOptionConfig.json.
        /// </summary>
        public const string APP_DATA_FOLDER = "\\SignatureCore";
        public const string FILE_PDF_OPTION_CONFIG = "\\PdfOptionConfig.json";
    }
}
