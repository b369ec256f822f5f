namespace PrivoRio.Common
{
    public class Constants
    {
        // xs:dateTime in UTC: Xml.cs converts the signing time ToUniversalTime before formatting
        public const string XML_DATE_FORM = "yyyy-MM-ddTHH:mm:ssZ";
        public const string LOG_INFO = "INFO";

        public class RESOURCE
        {
            public const string XML_SIGN_FORMAT_TIME = "XML.FormatTime";
        }
    }

    public enum ErrorCode
    {
        // DocumentSigner reads a null certificate with code 0 as the user's cancel, and CheckToken's 1 is compared with ERR_NUMBER_OK
        ERR_NUMBER_CANCEL = 0,
        ERR_NUMBER_OK = 1,
        // plainest value: the -1 the code returns on failure elsewhere (CheckToken, DetectToken)
        ERR_NUMBER_TRANSACTION_FAILED = -1
    }

    // The same functions return these and ValidateStatus values: chosen to read the same as ValidateStatus
    public enum SignatureError
    {
        FILE_SIGN_OCSP_STATUS_GOOD = 0,
        FILE_SIGN_OCSP_STATUS_UNKNOWN = 1,
        FILE_SIGN_OCSP_STATUS_REVOKED = 4,
        FILE_SIGN_CERT_NULL = 8,
        FILE_SIGN_ISSUER_CERT_NULL = 9
    }
}
