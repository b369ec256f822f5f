/*
 * Holds the enum codes for digest choice, signing and validation outcomes, certificate statuses,
 * revocation options, XML signing modes and PDF appearance types. These enums carry no logic, so
 * callers compare or switch on the values.
 */
namespace PrivoRio.Signatures
{
    public enum DigestAlgorithm
    {
        /// <summary>
        /// The explicit values leave a gap: SHA1 is 0, SHA256 is 1, SHA512 is 3 and MD5 is 4, so no
        /// member has the value 2.
        /// </summary>
        SHA1, SHA256, SHA512 = 3, MD5 = 4
    }

    public enum SIGNING_RESULT
    {
        sigSuccess, sigBadInput, sigBadKey, sigSigningFailed, sigNotFoundPrvKey, sigUnknow
        ,sigMultiplePagesNotfound, sigPDFPageNumberNotAllow, sigXmlNotFoundTagName, sigXmlCantRefID
        ,sigDataIncludeSigInvalid, sigUserCancel, sigPDFCantEncryptFile, sigInputNull
    }

    public enum XML_SIGING_TYPE
    {
        ENVENLOPED, ENVENLOPING, DETACHED
    }

    public enum VALIDATE_RESULT
    {
        verifySuccess, verifyFailed, verifyNotFoundSig, verifyBadInput
    }

    public enum ValidateStatus
    {
        GOOD, UNKNOW, EXPIRED, NOT_YET_VALID, REVOKED, NOT_KEY_USAGE, CAN_NOT_CHECK_REVOCATION, CERT_NOT_TRUSTED, NOT_FOUND_CERT
        , NOT_FOUND_ISSUER_CERT, NOT_FOUND_OCSP_URL
    }

    public enum VALIDATE_CERT_OPTION
    {
        USE_OCSP, USE_CRL, USE_CRL_IF_OCSP_FAILED, NOT_USE
    }

    public enum OcspCertStatus
    {
        GOOD, REVOKED, UNKNOWN
    }

    public enum PDF_SIG_TYPE
    { 
        DescOnly, ImgAndDesc, ImgOnly
    }
}
