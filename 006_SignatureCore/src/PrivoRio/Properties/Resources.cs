using System.Drawing;
using System.IO;

namespace PrivoRio.Properties
{
    public class Resources
    {
        /// <summary>
        /// The Office signature object (SignatureInfoV1): {0} the signature id, {1} the manifest hash algorithm.
        /// </summary>
        public static string GetOfficeObjectTemplate()
        {
            // This is a String.Format template, so the doubled braces around the provider GUID
            // come out as single literal braces. Any new literal brace must be doubled too.
            return "<Object xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignatureProperties>"
                + "<SignatureProperty Id=\"idOfficeV1Details\" Target=\"#{0}\">"
                + "<SignatureInfoV1 xmlns=\"http://schemas.microsoft.com/office/2006/digsig\">"
                + "<SetupID></SetupID><SignatureText></SignatureText><SignatureImage /><SignatureComments />"
                + "<WindowsVersion>6.1</WindowsVersion><OfficeVersion>14.0</OfficeVersion><ApplicationVersion>14.0</ApplicationVersion>"
                + "<Monitors>1</Monitors><HorizontalResolution>1366</HorizontalResolution><VerticalResolution>768</VerticalResolution><ColorDepth>32</ColorDepth>"
                + "<SignatureProviderId>{{00000000-0000-0000-0000-000000000000}}</SignatureProviderId><SignatureProviderUrl></SignatureProviderUrl>"
                + "<SignatureProviderDetails>9</SignatureProviderDetails><ManifestHashAlgorithm>{1}</ManifestHashAlgorithm><SignatureType>1</SignatureType>"
                + "</SignatureInfoV1></SignatureProperty></SignatureProperties></Object>";
        }

        /// <summary>
        /// TrueType font for the signature text, Vietnamese included: DejaVu Sans (DejaVuSans.LICENSE.txt), embedded.
        /// </summary>
        public static byte[] GetSignatureFont()
        {
            // The resource name must match the default namespace plus the folder and file name. If
            // it does not match, GetManifestResourceStream returns null and CopyTo throws
            // NullReferenceException.
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("PrivoRio.Properties.DejaVuSans.ttf"))
            using (MemoryStream memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                // Each call reads the embedded font again and returns a fresh array.
                return memoryStream.ToArray();
            }
        }

        // Button images of the PdfAdvancedOption dialog: blank placeholders
        public static Bitmap GetApplyIcon() { return new Bitmap(16, 16); }
        /// <summary>
        /// Every call creates a new 16x16 bitmap, and the caller owns and disposes it.
        /// </summary>
        public static Bitmap GetExitIcon() { return new Bitmap(16, 16); }
        public static Bitmap GetSelectImageIcon() { return new Bitmap(16, 16); }
        public static Bitmap GetPreviousPageIcon() { return new Bitmap(16, 16); }
        public static Bitmap GetNextPageIcon() { return new Bitmap(16, 16); }
        public static Bitmap GetResetIcon() { return new Bitmap(16, 16); }
    }
}
