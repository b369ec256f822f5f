using System;
using System.IO;

namespace PrivoRio.Model
{
    public class GeneralService
    {
        /// <summary>
        /// The PKCS#11 driver settings file (Pkcs11Driver as JSON) that Pkcs11CryptoToken reads and writes.
        /// </summary>
        public static string GetFileConfigLocal()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SignatureCore", "pkcs11.json");
        }
    }
}
