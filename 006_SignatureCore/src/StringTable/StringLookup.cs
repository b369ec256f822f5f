using System.Collections.Generic;

namespace StringTable
{
    /// <summary>
    /// The strings of Office.cs and Cms.cs. An id is an offset: the next id lies
    /// 4 + 2 x length further, which fixes each length. Office signing values are the standard OPC/Office XML-DSig constants;
    /// where no twin tells, the plainest text of that length was chosen (marked "plainest").
    /// </summary>
    public class StringLookup
    {
        /// <summary>
        /// Worked offsets: "data" has 4 characters, so the next id is 28574 + 4 + 2 x 4 = 28586.
        /// "certificate" has 11, giving 28586 + 26 = 28612. Changing the length of a text breaks
        /// this chain.
        /// </summary>
        private static readonly Dictionary<int, string> table = new Dictionary<int, string>
        {
            { 28574, "data" },
            { 28586, "certificate" },
            { 28612, "SHA1" },
            { 28624, "action was cancelled by the user" },  // Windows: "The action was cancelled by the user."
            { 28692, "người dùng hủy bỏ" },                  // Windows (vi): "Thao tác đã bị người dùng hủy bỏ."
            { 28730, "Cms.SignHash" },
            { 28758, "Cms.Sign" },
            { 28778, "Certificate not found" },              // plainest
            { 28824, "Private key not found" },              // plainest
            { 28870, "signature" },                          // plainest
            { 28892, "Cms.Verify" },
            { 28916, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" },
            { 29084, "idPackageSignature" },
            { 29124, "http://www.w3.org/2000/09/xmldsig#sha1" },
            { 29204, "#idOfficeObject" },
            { 29238, "idOfficeObject" },
            { 29270, "Office.Sign" },
            { 29296, "Data not found" },                     // plainest
            { 29328, "Verify succeeded" },                   // plainest
            { 29364, "Verify is false" },                    // plainest
            { 29398, "Content is null or empty." },          // plainest
            { 29452, "Can not open file" },                  // plainest
            { 29490, "The package cannot be null." },        // plainest
            { 29548, "package" },
            { 29566, "The data cannot be null." }            // plainest
        };

        public static string GetString(int id)
        {
            // An id that is not in the table throws KeyNotFoundException; there is no fallback
            // text.
            return table[id];
        }
    }
}
