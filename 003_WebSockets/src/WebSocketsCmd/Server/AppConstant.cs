// The constants DocumentSigner reads (lost with the obfuscated build). 002's DocumentSigner takes the same branches with
// literal values, and both serve the same web pages, so they match: flags "1"/"0"; type names "pdf", "txt"/"cms", "xml",
// "docx"/"xlsx"/"pptx", "hash", "cmsdetached". Logger.ERROR is the log source DocumentSigner itself writes as "ERROR".
// Linked into 005 (NORVOVAN-JALRERO) together with DocumentSigner.cs.
namespace WebSocketsCmd.Server
{
    public static class Logger
    {
        public const string ERROR = "ERROR";
        public const string SUCCESS = "SUCCESS";
    }

    public static class AppConstant
    {
        /// <summary>
        /// Flags are the strings "1" and "0", not bool values.
        /// </summary>
        public const string TRUE = "1";
        public const string FALSE = "0";
    }

    /// <summary>
    /// Each constant pairs a name with one extension string. P7s holds "txt", OFFICE holds "pptx",
    /// and DOCX and XLSX are separate entries.
    /// </summary>
    public static class FileType
    {
        public const string PDF = "pdf";
        public const string CMS = "cms";
        public const string P7s = "txt";
        public const string XML = "xml";
        public const string OFFICE = "pptx";
        public const string DOCX = "docx";
        public const string XLSX = "xlsx";
        public const string CMS_HASH = "hash";
        public const string SHA1 = "cmsdetached";
    }
}
