using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace PrivoRio.Common
{
    public class Utils
    {
        private static readonly object logLock = new object();

        private static readonly string LOG_FILE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SignatureCore", "SignatureCore.log");

        public static void LOG(string source, string message)
        {
            try
            {
                lock (logLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LOG_FILE));
                    File.AppendAllText(LOG_FILE, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " [" + source + "] " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Signs message (UTF-8, SHA-1) with the application certificate and answers the signature in lower-case hex,
        /// as DocumentSigner's defaultHex. certHex: base64 of the shifted hex of the UTF-16LE base64 of a PKCS#12;
        /// password: hex of the UTF-16LE base64 of the shifted hex of the UTF-16LE password. Null when the key cannot be read.
        /// </summary>
        public static string SignMessage(string certHex, string password, string message)
        {
            try
            {
                string certBase64 = Encoding.Unicode.GetString(FromHex(Shift(Encoding.ASCII.GetString(Convert.FromBase64String(certHex)), -3)));
                string passBase64 = Encoding.Unicode.GetString(FromHex(password));
                string pass = Encoding.Unicode.GetString(FromHex(Shift(Encoding.ASCII.GetString(Convert.FromBase64String(passBase64)), -3)));
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certBase64), pass);
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PrivateKey;
                byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(message ?? ""), CryptoConfig.MapNameToOID("SHA1"));
                return BitConverter.ToString(signature).Replace("-", "").ToLower();
            }
            catch (Exception ex)
            {
                LOG("Utils.SignMessage", ex.Message);
            }
            return null;
        }

        private static string Shift(string s, int n)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) { sb.Append((char)(c + n)); }
            return sb.ToString();
        }

        private static byte[] FromHex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++) { bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16); }
            return bytes;
        }

        public static string GetComputerInfo()
        {
            return JsonConvert.SerializeObject(new
            {
                ComputerName = Environment.MachineName,
                UserName = Environment.UserName,
                OSVersion = Environment.OSVersion.ToString(),
                Is64BitOperatingSystem = Environment.Is64BitOperatingSystem
            });
        }
    }
}
