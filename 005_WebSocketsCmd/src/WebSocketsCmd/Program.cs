using System;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using FileLogging;
using PluginConfig;
using ServiceFactories;
using PrivoRio.Common;
using WebSockets;
using WebSockets.Common;

namespace WebSocketsCmd
{
    public class Program
    {
        public static string APP_NAME = "NORVOVAN-JALRERO";
        static string AppVersion = "Phiên bản cập nhật: 30/07/2021";
        public static string VERSION = "1.0.0";

        static readonly int _port = 6568;
        static IWebSocketLogger _log;

        #region Hide Console Window

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        #endregion

        static bool isOpened()
        {
            if (Process.GetProcessesByName(APP_NAME).Length > 1)
                return true;
            return false;
        }

        private static void CloseExistPrecess(string procName)
        {
            try
            {
                var proceeses = Process.GetProcessesByName(procName);
                var currentProcId = Process.GetCurrentProcess().Id;
                foreach (var p in proceeses)
                {
                    if (p.Id.Equals(currentProcId)) continue; // don't kill self
                    p.Kill();
                }
            }
            catch (Exception ex)
            {
                _log.Error(typeof(Program), ex);
            }
        }

        private static string ShiftCharacters(string text, short offset)
        {
            int MAX = char.MaxValue;
            int MIN = char.MinValue;
            var chars = text.ToCharArray();
            for (var iIndex = 0; iIndex < chars.Length; iIndex++)
            {
                var temp = chars[iIndex] + offset;
                if (temp > MAX)
                    temp = temp - MAX;
                else if (temp < MIN) temp = temp + MAX;
                chars[iIndex] = Convert.ToChar(temp);
            }

            return new string(chars);
        }

        public static string ConvertToUnsecureString(SecureString securePassword)
        {
            if (securePassword == null)
                throw new ArgumentNullException("securePassword");

            var unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        private static X509Certificate2 LoadDefaultCertificate()
        {
            var encodedCertificate = new SecureString();
            Array.ForEach("UExMTVhUTEVEfUZGRlVmSkZWdEpWTGU2R1RIS0RkRkZGVGpIampuSFBMTE1ER0ZGRDpmSkZWdEpWTGU2R1RIS0V0RkZEOWp6ampSbkRqSERQTExHcVRcTU5yXUxreWZRRFRmRVBFekpGbHRKVkxlNkdUSFBEVFB6R2pUTFM1Z3tkdzdVUmo3RkRqakRqTExHZkh3WWVte1pQPC42Rl1MZ0lLT3JUUlh9TklEMmR1MlF7aE87T0w0enQ3OHhIaEhdPFRdOlFtfTd0W3drLl1WdHF7e202SGVcZzRJVkhIcWRsa1tQPC5cam06b103aS5wOnVyNEY7UlU3WFFEWk5dSHB6SFJFc2lqO05vTFN4cTU3T0hUdW1dd1A8b1tbNVJaaWU5b0Z0e2xrc2Y8O113UFREN253RTVJN0U4OHxaT2hzWW5rOWVQTEtwd0xuWGZxWVZma21YRH1SfX10cGguUTdlVURPeEloeV1kXXg3Z0dmNW9pdmxkcXo4PDhQNF1bTndzejM1WzdHVzh6d05OMmZWdFNuZVI2aXguTXpEUmZcUklIeldrfDRcLjtdbGhOSHtLeVp8SC5qS0xlNWxlM0Y0dnpWOWo8R11tS3RWeHpSSXd0WWd6TEVnOW54elNraDNWbHFVLkRrTGxVai54ZURMTDVMZUc1MzI3V3tOajxESTw5aEp1a21zZk99XWVRc1J6eUV9bXY3UU1SekZxUVFWU3ZoWmZ5OmpXRFVMMnk7RkRdMm5PSkZocXxIO05bSnczLnx5T000TnhJeWZzRFNuZWRqdmxVWnB8cmp1TDQ1bnhNfDJMc3o3LnFOVXtvSXZ5dTJRUVtOO0ZPbk1MR1VKUU04OHw1SDVacURJNFhwWVdHVU91bmhwN0w4cH1MXUR8ZGZcfTl1U29saVh3TzV8OmpXOzpQNnA7UGg2NkxYd0drNlxvRG1NTXh7bnVodnMuaWdbe292OWdHT101RTl4ZVozcTZOSjtuVV1MRS5SSXdSeDxoZjk8aWk1TUxbVEhKXUZVbVpzRjtQS1ZXTGV5Z1hQcWQ3OWpmbm98Ny5ta3ZnNW48WDJ7UGsuO001M3Iucm5FTEg0S3hxZnU8ck5UUEk1ZTNULnx6XE5Renl6VzhpNmZJentyUXZ5ZkhSWVN3T304NUh4ZzdvNzV1OTpISk9Ib1x9NWczZ1J2bXJXXDJtdW83RW48c0Q7c090WjtOOU48XEc3e0Z2WjlSRS5IVnpNbXVGV0t9SVo6RVMyMnR7OzM4eDZmdnNMdXguW2VHTzx9UVhOW0lYbExRR1A7Mk15UGtIVlZKMnR8bmxTNm80e1NcN0ludTlLT3k4dEY0VEdyenp3WE1YU3VzdVAuclxoRFQ6WEk3WTlKbV08aXJLfHZRUldZTUtcaVllVm93Mk9KZFZWcGZmeFY1b2VrN2Z5SjZtZS5lM1J8NTZ4V3pLcztwUEVuNjU7WWlpTXl8OGpoZjpkTVd3SXFxOmpnRUVNS1RcNkdHUltMO2hUR1J8eHV7WmR7ajNRanhaSllsR1BqdUlOTXp4SjlcSEY8b2Zacn1WZW9bdE5kSzQ8ZUVVckQ0UkpbWDVtT1A8Uy5RRHlbNHdtUG1SXXpEWFdYc3l8c2s3LkhULnZNNGp3blQzOlhuLm90dm9GLjRsPFVHXFxIT0xFOXBNcHFEM1sydHJRaTRaR3JUekZuOEl0WHlROFVUdHoubm82Ti5UO3Q6MlpdVlxRSDlIUEpcWUhyRUouPG56ampZRUVqbnRrbmxKPHozRUV6Smpqalh8RUxMSU9tRkZFVnJ6ampYcEVqdnRrbmxKPHozRUdEckVEdEZGRVI3empqV3RQRXpKRmx0SlZMZTZHVEhQRFRQekdqVExdT0dtT0k0SVJYekZEampERUxMSHxRfE1PS1hXUEtyNm9SdG47WjNvS259Wnt5SndZcFR4RntVR1o4VFM4VWlMNGVZZ3k8ekQ7NnJMVl1rSXR8SG1aOFtqdEVtZl1NRmgzdlQuZGdrd1N6UWg4O0hteVk1cGpIaXV1W2suTzR2R2dbdWpQeXZ7VFh3WkdkNFlLRX11bC43R3Z2T051fUdEc3U4VFZXSU9RaHBEaXZKTkl0S3BbfXBuWmg5Zmh0STROZVJyO1Z1cFlYaVR9cU9UNFY7VkdyfXNoMmo5WUVMdzI7VjM7NUttVU5XfHB0ck0yOnp7N0l8UTl4WTRqa31oaFNrVWddWHo6VmhkV1lVUWUueUt8NF10TDRsbVtXd1d8a0tuRHJaSEhZbFxbeXdZTXBnd3UuNzszbGU6cV0zRHBYMlM4aWRpZXo4c1p0Z2pya1N4e05nZ0hKS25SSjg5Rlpnbjdtb0VcaX1ZRDN2NlVsT2U7R3dQeWpLV2t6WnVGVGlxZ0tuSEh8W047T3w2OzVmLl1Yey5wWltXfVl7UFNZN1BuNFs7RERGd046SE5JeHdHWVVFfWRlUW1rXH1GdEVWRHFxLm46aXN9bjlNUW1KbXBUO3c4bHlNV05JO1JTXHF1TnRYOVp5XUh8NHJlVDppTkhsPGhHT2w0bFdten1daWR2Vm19SzI2UW11bm5pN1JkbDN5OVhQTU1mODRcXXRJd3FNaTUzfXpsb1p3d21qdzJnbWtxe0d2STx5PEVZZ3Rpd0V9a3BFO0l5Sko4NzNXPGhMSTd6S21GaER7bE83dlddZ1dNZWlQcHZJZmxsaTZze3M3R004VXouOGd6XEVHVVRmN1V5PF1Fc3J1PF1obzZtaWlObnZnWXtyejh8Mzo0SH1IdksyZl1yN1ZbRDN5c2s4Nl1taztMZ0lKWldMajZNWndpOHs1cjxUb2dIaTplVGhJZDIuWUpoWWs8NXpzPHpLXFo1OmhXU1BZVjVnUHNodmVVUU59T1RkSHZneWpoW20ucjhqSnpGLjsycWo3UHxZM3E0W3oyb08zZVRydHFNO2dKRWZ2ZkU6RWVzZllOOFY7aFhba1N0ZFFYcndEezl5OV1qRGc4OjxLbkl7dXI3OXFXeS5uZmo3Tk9NVzp0WzlwbFpOTHN6VnFNTHw0M1JlW1p1PGtNdGV2SmZkalhzb3dKZFc3WlJ4U2Y8WX1ZdlZZNDJIS0lNLn04OXJpSVJ4fFtobnl6WHZJUEg5TTNvalNaWjlPeXEyTjJ8RDVTW01qemw7aERcaUZyU29FVThXb3Z9ZURqdkZTWGp9XGRbWnZ9ZlVkaDN5W2o4b1VqXEV8XGVXd0RpVzVWZ21QSTlqc0x5a3VuN3lnM2RRODt2aTJvdDxORDkzNGhEXXN1eFVJbXBULi5lMnlNOzZHb08uZEg7V0t8a1VQfEdIVUYzWVEuZnhHajRGSzh0fTY2bTkzckpKZW9ORzpId1pYcVZxZkhuT2w4SEhxZFNNT2hLUEtxOG1RaXx0OVV3VGQ0fHZyUzZEZHNMMnhNamY2cXk0eER1NlddRVxkPGhndkZ8XXlsOHhmaTIuWHE8XDZoPG9HfG9JeztqZlA3RlNoSVguSGRvOWp4UHZHSntUanNFSFoyR097fTNMOVFbUlJTazRZcTg4aTxtakdpM308c1FEbntodnVTd20zSk9TUk48SXw0V1Q7OkllS3h3bDU2cXxcbUtVRUVnO1g5bltZb0VnR1I1dU01XG1qR3c3N29VWlVKSVp9WTtLZ0doOX1JazJqUVxXTjg2TDVaOXJ8RFprdDpKRFd3T09nRHpybmZQZlw2MzVwbU5EbVtPOGxdMnxWfHhKaTwyW3V3aTJYbDM3fFl7fXF0cTtLdm5deVhxNlE0dVk8UHg1bXVUZHg7V1FbczlWfFxxaUY6dnVlcGZMd2Q1TGh7bltVLkxPUmYzVjVXUURGUW1YfUlTNVRnSFldWH1YUmpnZEguUWxUcnVROjZ9NGZxWG5ESVdwNEdISXdsNTdZfVpKTDsualNIO1hTW0dIcn04Z21qRnhvd1BWS1Q5cnppOndkdllZTW9od3tuSVE1aUZsN1NnLng0PG87UlVNW29acHBmRU1qOXtkSXo8R3VWZzx8XGx0ZXNFNE5lMltqfXNlOC5TTkRNSTY2ejxqUmhdMkk2MntxMldHSG9QRlBKRlZ0SlZMZTZHVEhNSVdIWkVFVVlFVXx4eTdoRGczPGV9S3U5XFVsV05kOTp5V0R7UEZIekZUXElOejdHRGtySUREVFhdVXM6Mk57OFFba2V9UFR4STtoW3lwZXo8NjdIRkc2OVoyT2k6bWk3RGpMTEREQEA=".ToCharArray(), encodedCertificate.AppendChar);
            encodedCertificate.MakeReadOnly();
            var encodedPassword = new SecureString();
            Array.ForEach("b3JmZG9rcnZ3".ToCharArray(), encodedPassword.AppendChar);
            encodedPassword.MakeReadOnly();
            var shiftedPassword = Convert.FromBase64String(ConvertToUnsecureString(encodedPassword));
            var shiftedCertificate = Convert.FromBase64String(ConvertToUnsecureString(encodedCertificate));
            var certificateBase64 = ShiftCharacters(Encoding.ASCII.GetString(shiftedCertificate), -3);
            var password = ShiftCharacters(Encoding.ASCII.GetString(shiftedPassword), -3);
            var cert = new X509Certificate2(Convert.FromBase64String(certificateBase64), password);

            _log.Information(typeof(Program), "Start Server: Port: {0}", _port);

            return cert;
        }

        private static X509Certificate2 LoadCertificateForApp2()
        {
            var encodedCertificate = new SecureString();
            Array.ForEach("UExMTVhUTEVEfUZGRlVmSkZWdEpWTGU2R1RIS0RkRkZGVGpIampuSFBMTE1ER0ZGRDpmSkZWdEpWTGU2R1RIS0V0RkZEOWp6ampSbkRqSERQTExHcVRcTU5yXUxreWZRRFRmRVBFekpGbHRKVkxlNkdUSFBEVFB6R2pUTFM1Z3tkdzdVUmo3RkRqakRqTExHZkh3WWVte1pQPC42Rl1MZ0lLT3JUUlh9TklEMmR1MlF7aE87T0w0enQ3OHhIaEhdPFRdOlFtfTd0W3drLl1WdHF7e202SGVcZzRJVkhIcWRsa1tQPC5cam06b103aS5wOnVyNEY7UlU3WFFEWk5dSHB6SFJFc2lqO05vTFN4cTU3T0hUdW1dd1A8b1tbNVJaaWU5b0Z0e2xrc2Y8O113UFREN253RTVJN0U4OHxaT2hzWW5rOWVQTEtwd0xuWGZxWVZma21YRH1SfX10cGguUTdlVURPeEloeV1kXXg3Z0dmNW9pdmxkcXo4PDhQNF1bTndzejM1WzdHVzh6d05OMmZWdFNuZVI2aXguTXpEUmZcUklIeldrfDRcLjtdbGhOSHtLeVp8SC5qS0xlNWxlM0Y0dnpWOWo8R11tS3RWeHpSSXd0WWd6TEVnOW54elNraDNWbHFVLkRrTGxVai54ZURMTDVMZUc1MzI3V3tOajxESTw5aEp1a21zZk99XWVRc1J6eUV9bXY3UU1SekZxUVFWU3ZoWmZ5OmpXRFVMMnk7RkRdMm5PSkZocXxIO05bSnczLnx5T000TnhJeWZzRFNuZWRqdmxVWnB8cmp1TDQ1bnhNfDJMc3o3LnFOVXtvSXZ5dTJRUVtOO0ZPbk1MR1VKUU04OHw1SDVacURJNFhwWVdHVU91bmhwN0w4cH1MXUR8ZGZcfTl1U29saVh3TzV8OmpXOzpQNnA7UGg2NkxYd0drNlxvRG1NTXh7bnVodnMuaWdbe292OWdHT101RTl4ZVozcTZOSjtuVV1MRS5SSXdSeDxoZjk8aWk1TUxbVEhKXUZVbVpzRjtQS1ZXTGV5Z1hQcWQ3OWpmbm98Ny5ta3ZnNW48WDJ7UGsuO001M3Iucm5FTEg0S3hxZnU8ck5UUEk1ZTNULnx6XE5Renl6VzhpNmZJentyUXZ5ZkhSWVN3T304NUh4ZzdvNzV1OTpISk9Ib1x9NWczZ1J2bXJXXDJtdW83RW48c0Q7c090WjtOOU48XEc3e0Z2WjlSRS5IVnpNbXVGV0t9SVo6RVMyMnR7OzM4eDZmdnNMdXguW2VHTzx9UVhOW0lYbExRR1A7Mk15UGtIVlZKMnR8bmxTNm80e1NcN0ludTlLT3k4dEY0VEdyenp3WE1YU3VzdVAuclxoRFQ6WEk3WTlKbV08aXJLfHZRUldZTUtcaVllVm93Mk9KZFZWcGZmeFY1b2VrN2Z5SjZtZS5lM1J8NTZ4V3pLcztwUEVuNjU7WWlpTXl8OGpoZjpkTVd3SXFxOmpnRUVNS1RcNkdHUltMO2hUR1J8eHV7WmR7ajNRanhaSllsR1BqdUlOTXp4SjlcSEY8b2Zacn1WZW9bdE5kSzQ8ZUVVckQ0UkpbWDVtT1A8Uy5RRHlbNHdtUG1SXXpEWFdYc3l8c2s3LkhULnZNNGp3blQzOlhuLm90dm9GLjRsPFVHXFxIT0xFOXBNcHFEM1sydHJRaTRaR3JUekZuOEl0WHlROFVUdHoubm82Ti5UO3Q6MlpdVlxRSDlIUEpcWUhyRUouPG56ampZRUVqbnRrbmxKPHozRUV6Smpqalh8RUxMSU9tRkZFVnJ6ampYcEVqdnRrbmxKPHozRUdEckVEdEZGRVI3empqV3RQRXpKRmx0SlZMZTZHVEhQRFRQekdqVExdT0dtT0k0SVJYekZEampERUxMSHxRfE1PS1hXUEtyNm9SdG47WjNvS259Wnt5SndZcFR4RntVR1o4VFM4VWlMNGVZZ3k8ekQ7NnJMVl1rSXR8SG1aOFtqdEVtZl1NRmgzdlQuZGdrd1N6UWg4O0hteVk1cGpIaXV1W2suTzR2R2dbdWpQeXZ7VFh3WkdkNFlLRX11bC43R3Z2T051fUdEc3U4VFZXSU9RaHBEaXZKTkl0S3BbfXBuWmg5Zmh0STROZVJyO1Z1cFlYaVR9cU9UNFY7VkdyfXNoMmo5WUVMdzI7VjM7NUttVU5XfHB0ck0yOnp7N0l8UTl4WTRqa31oaFNrVWddWHo6VmhkV1lVUWUueUt8NF10TDRsbVtXd1d8a0tuRHJaSEhZbFxbeXdZTXBnd3UuNzszbGU6cV0zRHBYMlM4aWRpZXo4c1p0Z2pya1N4e05nZ0hKS25SSjg5Rlpnbjdtb0VcaX1ZRDN2NlVsT2U7R3dQeWpLV2t6WnVGVGlxZ0tuSEh8W047T3w2OzVmLl1Yey5wWltXfVl7UFNZN1BuNFs7RERGd046SE5JeHdHWVVFfWRlUW1rXH1GdEVWRHFxLm46aXN9bjlNUW1KbXBUO3c4bHlNV05JO1JTXHF1TnRYOVp5XUh8NHJlVDppTkhsPGhHT2w0bFdten1daWR2Vm19SzI2UW11bm5pN1JkbDN5OVhQTU1mODRcXXRJd3FNaTUzfXpsb1p3d21qdzJnbWtxe0d2STx5PEVZZ3Rpd0V9a3BFO0l5Sko4NzNXPGhMSTd6S21GaER7bE83dlddZ1dNZWlQcHZJZmxsaTZze3M3R004VXouOGd6XEVHVVRmN1V5PF1Fc3J1PF1obzZtaWlObnZnWXtyejh8Mzo0SH1IdksyZl1yN1ZbRDN5c2s4Nl1taztMZ0lKWldMajZNWndpOHs1cjxUb2dIaTplVGhJZDIuWUpoWWs8NXpzPHpLXFo1OmhXU1BZVjVnUHNodmVVUU59T1RkSHZneWpoW20ucjhqSnpGLjsycWo3UHxZM3E0W3oyb08zZVRydHFNO2dKRWZ2ZkU6RWVzZllOOFY7aFhba1N0ZFFYcndEezl5OV1qRGc4OjxLbkl7dXI3OXFXeS5uZmo3Tk9NVzp0WzlwbFpOTHN6VnFNTHw0M1JlW1p1PGtNdGV2SmZkalhzb3dKZFc3WlJ4U2Y8WX1ZdlZZNDJIS0lNLn04OXJpSVJ4fFtobnl6WHZJUEg5TTNvalNaWjlPeXEyTjJ8RDVTW01qemw7aERcaUZyU29FVThXb3Z9ZURqdkZTWGp9XGRbWnZ9ZlVkaDN5W2o4b1VqXEV8XGVXd0RpVzVWZ21QSTlqc0x5a3VuN3lnM2RRODt2aTJvdDxORDkzNGhEXXN1eFVJbXBULi5lMnlNOzZHb08uZEg7V0t8a1VQfEdIVUYzWVEuZnhHajRGSzh0fTY2bTkzckpKZW9ORzpId1pYcVZxZkhuT2w4SEhxZFNNT2hLUEtxOG1RaXx0OVV3VGQ0fHZyUzZEZHNMMnhNamY2cXk0eER1NlddRVxkPGhndkZ8XXlsOHhmaTIuWHE8XDZoPG9HfG9JeztqZlA3RlNoSVguSGRvOWp4UHZHSntUanNFSFoyR097fTNMOVFbUlJTazRZcTg4aTxtakdpM308c1FEbntodnVTd20zSk9TUk48SXw0V1Q7OkllS3h3bDU2cXxcbUtVRUVnO1g5bltZb0VnR1I1dU01XG1qR3c3N29VWlVKSVp9WTtLZ0doOX1JazJqUVxXTjg2TDVaOXJ8RFprdDpKRFd3T09nRHpybmZQZlw2MzVwbU5EbVtPOGxdMnxWfHhKaTwyW3V3aTJYbDM3fFl7fXF0cTtLdm5deVhxNlE0dVk8UHg1bXVUZHg7V1FbczlWfFxxaUY6dnVlcGZMd2Q1TGh7bltVLkxPUmYzVjVXUURGUW1YfUlTNVRnSFldWH1YUmpnZEguUWxUcnVROjZ9NGZxWG5ESVdwNEdISXdsNTdZfVpKTDsualNIO1hTW0dIcn04Z21qRnhvd1BWS1Q5cnppOndkdllZTW9od3tuSVE1aUZsN1NnLng0PG87UlVNW29acHBmRU1qOXtkSXo8R3VWZzx8XGx0ZXNFNE5lMltqfXNlOC5TTkRNSTY2ejxqUmhdMkk2MntxMldHSG9QRlBKRlZ0SlZMZTZHVEhNSVdIWkVFVVlFVXx4eTdoRGczPGV9S3U5XFVsV05kOTp5V0R7UEZIekZUXElOejdHRGtySUREVFhdVXM6Mk57OFFba2V9UFR4STtoW3lwZXo8NjdIRkc2OVoyT2k6bWk3RGpMTEREQEA=".ToCharArray(), encodedCertificate.AppendChar);
            encodedCertificate.MakeReadOnly();
            var encodedPassword = new SecureString();
            Array.ForEach("b3JmZG9rcnZ3".ToCharArray(), encodedPassword.AppendChar);
            encodedPassword.MakeReadOnly();
            var shiftedPassword = Convert.FromBase64String(ConvertToUnsecureString(encodedPassword));
            var shiftedCertificate = Convert.FromBase64String(ConvertToUnsecureString(encodedCertificate));
            var certificateBase64 = ShiftCharacters(Encoding.ASCII.GetString(shiftedCertificate), -3);
            var password = ShiftCharacters(Encoding.ASCII.GetString(shiftedPassword), -3);
            var cert = new X509Certificate2(Convert.FromBase64String(certificateBase64), password);

            _log.Information(typeof(Program), "Start Server: Port: {0}", _port);

            return cert;
        }

        private static X509Certificate2 LoadCertificateForApp1()
        {
            var encodedCertificate = new SecureString();
            Array.ForEach("UExMTVhUTEVEfUZGRlVmSkZWdEpWTGU2R1RIS0RkRkZGVGpIampuSFBMTE1ER0ZGRDpmSkZWdEpWTGU2R1RIS0V0RkZEOWp6ampSbkRqSERQTExHcVRcTU5yXUxreWZRRFRmRVBFekpGbHRKVkxlNkdUSFBEVFB6R2pUTFM1Z3tkdzdVUmo3RkRqakRqTExHZkh3WWVte1pQPC42Rl1MZ0lLT3JUUlh9TklEMmR1MlF7aE87T0w0enQ3OHhIaEhdPFRdOlFtfTd0W3drLl1WdHF7e202SGVcZzRJVkhIcWRsa1tQPC5cam06b103aS5wOnVyNEY7UlU3WFFEWk5dSHB6SFJFc2lqO05vTFN4cTU3T0hUdW1dd1A8b1tbNVJaaWU5b0Z0e2xrc2Y8O113UFREN253RTVJN0U4OHxaT2hzWW5rOWVQTEtwd0xuWGZxWVZma21YRH1SfX10cGguUTdlVURPeEloeV1kXXg3Z0dmNW9pdmxkcXo4PDhQNF1bTndzejM1WzdHVzh6d05OMmZWdFNuZVI2aXguTXpEUmZcUklIeldrfDRcLjtdbGhOSHtLeVp8SC5qS0xlNWxlM0Y0dnpWOWo8R11tS3RWeHpSSXd0WWd6TEVnOW54elNraDNWbHFVLkRrTGxVai54ZURMTDVMZUc1MzI3V3tOajxESTw5aEp1a21zZk99XWVRc1J6eUV9bXY3UU1SekZxUVFWU3ZoWmZ5OmpXRFVMMnk7RkRdMm5PSkZocXxIO05bSnczLnx5T000TnhJeWZzRFNuZWRqdmxVWnB8cmp1TDQ1bnhNfDJMc3o3LnFOVXtvSXZ5dTJRUVtOO0ZPbk1MR1VKUU04OHw1SDVacURJNFhwWVdHVU91bmhwN0w4cH1MXUR8ZGZcfTl1U29saVh3TzV8OmpXOzpQNnA7UGg2NkxYd0drNlxvRG1NTXh7bnVodnMuaWdbe292OWdHT101RTl4ZVozcTZOSjtuVV1MRS5SSXdSeDxoZjk8aWk1TUxbVEhKXUZVbVpzRjtQS1ZXTGV5Z1hQcWQ3OWpmbm98Ny5ta3ZnNW48WDJ7UGsuO001M3Iucm5FTEg0S3hxZnU8ck5UUEk1ZTNULnx6XE5Renl6VzhpNmZJentyUXZ5ZkhSWVN3T304NUh4ZzdvNzV1OTpISk9Ib1x9NWczZ1J2bXJXXDJtdW83RW48c0Q7c090WjtOOU48XEc3e0Z2WjlSRS5IVnpNbXVGV0t9SVo6RVMyMnR7OzM4eDZmdnNMdXguW2VHTzx9UVhOW0lYbExRR1A7Mk15UGtIVlZKMnR8bmxTNm80e1NcN0ludTlLT3k4dEY0VEdyenp3WE1YU3VzdVAuclxoRFQ6WEk3WTlKbV08aXJLfHZRUldZTUtcaVllVm93Mk9KZFZWcGZmeFY1b2VrN2Z5SjZtZS5lM1J8NTZ4V3pLcztwUEVuNjU7WWlpTXl8OGpoZjpkTVd3SXFxOmpnRUVNS1RcNkdHUltMO2hUR1J8eHV7WmR7ajNRanhaSllsR1BqdUlOTXp4SjlcSEY8b2Zacn1WZW9bdE5kSzQ8ZUVVckQ0UkpbWDVtT1A8Uy5RRHlbNHdtUG1SXXpEWFdYc3l8c2s3LkhULnZNNGp3blQzOlhuLm90dm9GLjRsPFVHXFxIT0xFOXBNcHFEM1sydHJRaTRaR3JUekZuOEl0WHlROFVUdHoubm82Ti5UO3Q6MlpdVlxRSDlIUEpcWUhyRUouPG56ampZRUVqbnRrbmxKPHozRUV6Smpqalh8RUxMSU9tRkZFVnJ6ampYcEVqdnRrbmxKPHozRUdEckVEdEZGRVI3empqV3RQRXpKRmx0SlZMZTZHVEhQRFRQekdqVExdT0dtT0k0SVJYekZEampERUxMSHxRfE1PS1hXUEtyNm9SdG47WjNvS259Wnt5SndZcFR4RntVR1o4VFM4VWlMNGVZZ3k8ekQ7NnJMVl1rSXR8SG1aOFtqdEVtZl1NRmgzdlQuZGdrd1N6UWg4O0hteVk1cGpIaXV1W2suTzR2R2dbdWpQeXZ7VFh3WkdkNFlLRX11bC43R3Z2T051fUdEc3U4VFZXSU9RaHBEaXZKTkl0S3BbfXBuWmg5Zmh0STROZVJyO1Z1cFlYaVR9cU9UNFY7VkdyfXNoMmo5WUVMdzI7VjM7NUttVU5XfHB0ck0yOnp7N0l8UTl4WTRqa31oaFNrVWddWHo6VmhkV1lVUWUueUt8NF10TDRsbVtXd1d8a0tuRHJaSEhZbFxbeXdZTXBnd3UuNzszbGU6cV0zRHBYMlM4aWRpZXo4c1p0Z2pya1N4e05nZ0hKS25SSjg5Rlpnbjdtb0VcaX1ZRDN2NlVsT2U7R3dQeWpLV2t6WnVGVGlxZ0tuSEh8W047T3w2OzVmLl1Yey5wWltXfVl7UFNZN1BuNFs7RERGd046SE5JeHdHWVVFfWRlUW1rXH1GdEVWRHFxLm46aXN9bjlNUW1KbXBUO3c4bHlNV05JO1JTXHF1TnRYOVp5XUh8NHJlVDppTkhsPGhHT2w0bFdten1daWR2Vm19SzI2UW11bm5pN1JkbDN5OVhQTU1mODRcXXRJd3FNaTUzfXpsb1p3d21qdzJnbWtxe0d2STx5PEVZZ3Rpd0V9a3BFO0l5Sko4NzNXPGhMSTd6S21GaER7bE83dlddZ1dNZWlQcHZJZmxsaTZze3M3R004VXouOGd6XEVHVVRmN1V5PF1Fc3J1PF1obzZtaWlObnZnWXtyejh8Mzo0SH1IdksyZl1yN1ZbRDN5c2s4Nl1taztMZ0lKWldMajZNWndpOHs1cjxUb2dIaTplVGhJZDIuWUpoWWs8NXpzPHpLXFo1OmhXU1BZVjVnUHNodmVVUU59T1RkSHZneWpoW20ucjhqSnpGLjsycWo3UHxZM3E0W3oyb08zZVRydHFNO2dKRWZ2ZkU6RWVzZllOOFY7aFhba1N0ZFFYcndEezl5OV1qRGc4OjxLbkl7dXI3OXFXeS5uZmo3Tk9NVzp0WzlwbFpOTHN6VnFNTHw0M1JlW1p1PGtNdGV2SmZkalhzb3dKZFc3WlJ4U2Y8WX1ZdlZZNDJIS0lNLn04OXJpSVJ4fFtobnl6WHZJUEg5TTNvalNaWjlPeXEyTjJ8RDVTW01qemw7aERcaUZyU29FVThXb3Z9ZURqdkZTWGp9XGRbWnZ9ZlVkaDN5W2o4b1VqXEV8XGVXd0RpVzVWZ21QSTlqc0x5a3VuN3lnM2RRODt2aTJvdDxORDkzNGhEXXN1eFVJbXBULi5lMnlNOzZHb08uZEg7V0t8a1VQfEdIVUYzWVEuZnhHajRGSzh0fTY2bTkzckpKZW9ORzpId1pYcVZxZkhuT2w4SEhxZFNNT2hLUEtxOG1RaXx0OVV3VGQ0fHZyUzZEZHNMMnhNamY2cXk0eER1NlddRVxkPGhndkZ8XXlsOHhmaTIuWHE8XDZoPG9HfG9JeztqZlA3RlNoSVguSGRvOWp4UHZHSntUanNFSFoyR097fTNMOVFbUlJTazRZcTg4aTxtakdpM308c1FEbntodnVTd20zSk9TUk48SXw0V1Q7OkllS3h3bDU2cXxcbUtVRUVnO1g5bltZb0VnR1I1dU01XG1qR3c3N29VWlVKSVp9WTtLZ0doOX1JazJqUVxXTjg2TDVaOXJ8RFprdDpKRFd3T09nRHpybmZQZlw2MzVwbU5EbVtPOGxdMnxWfHhKaTwyW3V3aTJYbDM3fFl7fXF0cTtLdm5deVhxNlE0dVk8UHg1bXVUZHg7V1FbczlWfFxxaUY6dnVlcGZMd2Q1TGh7bltVLkxPUmYzVjVXUURGUW1YfUlTNVRnSFldWH1YUmpnZEguUWxUcnVROjZ9NGZxWG5ESVdwNEdISXdsNTdZfVpKTDsualNIO1hTW0dIcn04Z21qRnhvd1BWS1Q5cnppOndkdllZTW9od3tuSVE1aUZsN1NnLng0PG87UlVNW29acHBmRU1qOXtkSXo8R3VWZzx8XGx0ZXNFNE5lMltqfXNlOC5TTkRNSTY2ejxqUmhdMkk2MntxMldHSG9QRlBKRlZ0SlZMZTZHVEhNSVdIWkVFVVlFVXx4eTdoRGczPGV9S3U5XFVsV05kOTp5V0R7UEZIekZUXElOejdHRGtySUREVFhdVXM6Mk57OFFba2V9UFR4STtoW3lwZXo8NjdIRkc2OVoyT2k6bWk3RGpMTEREQEA=".ToCharArray(), encodedCertificate.AppendChar);
            encodedCertificate.MakeReadOnly();
            var encodedPassword = new SecureString();
            Array.ForEach("b3JmZG9rcnZ3".ToCharArray(), encodedPassword.AppendChar);
            encodedPassword.MakeReadOnly();
            var shiftedPassword = Convert.FromBase64String(ConvertToUnsecureString(encodedPassword));
            var shiftedCertificate = Convert.FromBase64String(ConvertToUnsecureString(encodedCertificate));
            var certificateBase64 = ShiftCharacters(Encoding.ASCII.GetString(shiftedCertificate), -3);
            var password = ShiftCharacters(Encoding.ASCII.GetString(shiftedPassword), -3);
            var cert = new X509Certificate2(Convert.FromBase64String(certificateBase64), password);

            _log.Information(typeof(Program), "Start Server: Port: {0}", _port);

            return cert;
        }

        private static X509Certificate2 LoadCertificateForApp3()
        {
            var encodedCertificate = new SecureString();
            Array.ForEach("UExMTVhUTEVEfUZGRlVmSkZWdEpWTGU2R1RIS0RkRkZGVGpIampuSFBMTE1ER0ZGRDpmSkZWdEpWTGU2R1RIS0V0RkZEOWp6ampSbkRqSERQTExHcVRcTU5yXUxreWZRRFRmRVBFekpGbHRKVkxlNkdUSFBEVFB6R2pUTFM1Z3tkdzdVUmo3RkRqakRqTExHZkh3WWVte1pQPC42Rl1MZ0lLT3JUUlh9TklEMmR1MlF7aE87T0w0enQ3OHhIaEhdPFRdOlFtfTd0W3drLl1WdHF7e202SGVcZzRJVkhIcWRsa1tQPC5cam06b103aS5wOnVyNEY7UlU3WFFEWk5dSHB6SFJFc2lqO05vTFN4cTU3T0hUdW1dd1A8b1tbNVJaaWU5b0Z0e2xrc2Y8O113UFREN253RTVJN0U4OHxaT2hzWW5rOWVQTEtwd0xuWGZxWVZma21YRH1SfX10cGguUTdlVURPeEloeV1kXXg3Z0dmNW9pdmxkcXo4PDhQNF1bTndzejM1WzdHVzh6d05OMmZWdFNuZVI2aXguTXpEUmZcUklIeldrfDRcLjtdbGhOSHtLeVp8SC5qS0xlNWxlM0Y0dnpWOWo8R11tS3RWeHpSSXd0WWd6TEVnOW54elNraDNWbHFVLkRrTGxVai54ZURMTDVMZUc1MzI3V3tOajxESTw5aEp1a21zZk99XWVRc1J6eUV9bXY3UU1SekZxUVFWU3ZoWmZ5OmpXRFVMMnk7RkRdMm5PSkZocXxIO05bSnczLnx5T000TnhJeWZzRFNuZWRqdmxVWnB8cmp1TDQ1bnhNfDJMc3o3LnFOVXtvSXZ5dTJRUVtOO0ZPbk1MR1VKUU04OHw1SDVacURJNFhwWVdHVU91bmhwN0w4cH1MXUR8ZGZcfTl1U29saVh3TzV8OmpXOzpQNnA7UGg2NkxYd0drNlxvRG1NTXh7bnVodnMuaWdbe292OWdHT101RTl4ZVozcTZOSjtuVV1MRS5SSXdSeDxoZjk8aWk1TUxbVEhKXUZVbVpzRjtQS1ZXTGV5Z1hQcWQ3OWpmbm98Ny5ta3ZnNW48WDJ7UGsuO001M3Iucm5FTEg0S3hxZnU8ck5UUEk1ZTNULnx6XE5Renl6VzhpNmZJentyUXZ5ZkhSWVN3T304NUh4ZzdvNzV1OTpISk9Ib1x9NWczZ1J2bXJXXDJtdW83RW48c0Q7c090WjtOOU48XEc3e0Z2WjlSRS5IVnpNbXVGV0t9SVo6RVMyMnR7OzM4eDZmdnNMdXguW2VHTzx9UVhOW0lYbExRR1A7Mk15UGtIVlZKMnR8bmxTNm80e1NcN0ludTlLT3k4dEY0VEdyenp3WE1YU3VzdVAuclxoRFQ6WEk3WTlKbV08aXJLfHZRUldZTUtcaVllVm93Mk9KZFZWcGZmeFY1b2VrN2Z5SjZtZS5lM1J8NTZ4V3pLcztwUEVuNjU7WWlpTXl8OGpoZjpkTVd3SXFxOmpnRUVNS1RcNkdHUltMO2hUR1J8eHV7WmR7ajNRanhaSllsR1BqdUlOTXp4SjlcSEY8b2Zacn1WZW9bdE5kSzQ8ZUVVckQ0UkpbWDVtT1A8Uy5RRHlbNHdtUG1SXXpEWFdYc3l8c2s3LkhULnZNNGp3blQzOlhuLm90dm9GLjRsPFVHXFxIT0xFOXBNcHFEM1sydHJRaTRaR3JUekZuOEl0WHlROFVUdHoubm82Ti5UO3Q6MlpdVlxRSDlIUEpcWUhyRUouPG56ampZRUVqbnRrbmxKPHozRUV6Smpqalh8RUxMSU9tRkZFVnJ6ampYcEVqdnRrbmxKPHozRUdEckVEdEZGRVI3empqV3RQRXpKRmx0SlZMZTZHVEhQRFRQekdqVExdT0dtT0k0SVJYekZEampERUxMSHxRfE1PS1hXUEtyNm9SdG47WjNvS259Wnt5SndZcFR4RntVR1o4VFM4VWlMNGVZZ3k8ekQ7NnJMVl1rSXR8SG1aOFtqdEVtZl1NRmgzdlQuZGdrd1N6UWg4O0hteVk1cGpIaXV1W2suTzR2R2dbdWpQeXZ7VFh3WkdkNFlLRX11bC43R3Z2T051fUdEc3U4VFZXSU9RaHBEaXZKTkl0S3BbfXBuWmg5Zmh0STROZVJyO1Z1cFlYaVR9cU9UNFY7VkdyfXNoMmo5WUVMdzI7VjM7NUttVU5XfHB0ck0yOnp7N0l8UTl4WTRqa31oaFNrVWddWHo6VmhkV1lVUWUueUt8NF10TDRsbVtXd1d8a0tuRHJaSEhZbFxbeXdZTXBnd3UuNzszbGU6cV0zRHBYMlM4aWRpZXo4c1p0Z2pya1N4e05nZ0hKS25SSjg5Rlpnbjdtb0VcaX1ZRDN2NlVsT2U7R3dQeWpLV2t6WnVGVGlxZ0tuSEh8W047T3w2OzVmLl1Yey5wWltXfVl7UFNZN1BuNFs7RERGd046SE5JeHdHWVVFfWRlUW1rXH1GdEVWRHFxLm46aXN9bjlNUW1KbXBUO3c4bHlNV05JO1JTXHF1TnRYOVp5XUh8NHJlVDppTkhsPGhHT2w0bFdten1daWR2Vm19SzI2UW11bm5pN1JkbDN5OVhQTU1mODRcXXRJd3FNaTUzfXpsb1p3d21qdzJnbWtxe0d2STx5PEVZZ3Rpd0V9a3BFO0l5Sko4NzNXPGhMSTd6S21GaER7bE83dlddZ1dNZWlQcHZJZmxsaTZze3M3R004VXouOGd6XEVHVVRmN1V5PF1Fc3J1PF1obzZtaWlObnZnWXtyejh8Mzo0SH1IdksyZl1yN1ZbRDN5c2s4Nl1taztMZ0lKWldMajZNWndpOHs1cjxUb2dIaTplVGhJZDIuWUpoWWs8NXpzPHpLXFo1OmhXU1BZVjVnUHNodmVVUU59T1RkSHZneWpoW20ucjhqSnpGLjsycWo3UHxZM3E0W3oyb08zZVRydHFNO2dKRWZ2ZkU6RWVzZllOOFY7aFhba1N0ZFFYcndEezl5OV1qRGc4OjxLbkl7dXI3OXFXeS5uZmo3Tk9NVzp0WzlwbFpOTHN6VnFNTHw0M1JlW1p1PGtNdGV2SmZkalhzb3dKZFc3WlJ4U2Y8WX1ZdlZZNDJIS0lNLn04OXJpSVJ4fFtobnl6WHZJUEg5TTNvalNaWjlPeXEyTjJ8RDVTW01qemw7aERcaUZyU29FVThXb3Z9ZURqdkZTWGp9XGRbWnZ9ZlVkaDN5W2o4b1VqXEV8XGVXd0RpVzVWZ21QSTlqc0x5a3VuN3lnM2RRODt2aTJvdDxORDkzNGhEXXN1eFVJbXBULi5lMnlNOzZHb08uZEg7V0t8a1VQfEdIVUYzWVEuZnhHajRGSzh0fTY2bTkzckpKZW9ORzpId1pYcVZxZkhuT2w4SEhxZFNNT2hLUEtxOG1RaXx0OVV3VGQ0fHZyUzZEZHNMMnhNamY2cXk0eER1NlddRVxkPGhndkZ8XXlsOHhmaTIuWHE8XDZoPG9HfG9JeztqZlA3RlNoSVguSGRvOWp4UHZHSntUanNFSFoyR097fTNMOVFbUlJTazRZcTg4aTxtakdpM308c1FEbntodnVTd20zSk9TUk48SXw0V1Q7OkllS3h3bDU2cXxcbUtVRUVnO1g5bltZb0VnR1I1dU01XG1qR3c3N29VWlVKSVp9WTtLZ0doOX1JazJqUVxXTjg2TDVaOXJ8RFprdDpKRFd3T09nRHpybmZQZlw2MzVwbU5EbVtPOGxdMnxWfHhKaTwyW3V3aTJYbDM3fFl7fXF0cTtLdm5deVhxNlE0dVk8UHg1bXVUZHg7V1FbczlWfFxxaUY6dnVlcGZMd2Q1TGh7bltVLkxPUmYzVjVXUURGUW1YfUlTNVRnSFldWH1YUmpnZEguUWxUcnVROjZ9NGZxWG5ESVdwNEdISXdsNTdZfVpKTDsualNIO1hTW0dIcn04Z21qRnhvd1BWS1Q5cnppOndkdllZTW9od3tuSVE1aUZsN1NnLng0PG87UlVNW29acHBmRU1qOXtkSXo8R3VWZzx8XGx0ZXNFNE5lMltqfXNlOC5TTkRNSTY2ejxqUmhdMkk2MntxMldHSG9QRlBKRlZ0SlZMZTZHVEhNSVdIWkVFVVlFVXx4eTdoRGczPGV9S3U5XFVsV05kOTp5V0R7UEZIekZUXElOejdHRGtySUREVFhdVXM6Mk57OFFba2V9UFR4STtoW3lwZXo8NjdIRkc2OVoyT2k6bWk3RGpMTEREQEA=".ToCharArray(), encodedCertificate.AppendChar);
            encodedCertificate.MakeReadOnly();
            var encodedPassword = new SecureString();
            Array.ForEach("b3JmZG9rcnZ3".ToCharArray(), encodedPassword.AppendChar);
            encodedPassword.MakeReadOnly();
            var shiftedPassword = Convert.FromBase64String(ConvertToUnsecureString(encodedPassword));
            var shiftedCertificate = Convert.FromBase64String(ConvertToUnsecureString(encodedCertificate));
            var certificateBase64 = ShiftCharacters(Encoding.ASCII.GetString(shiftedCertificate), -3);
            var password = ShiftCharacters(Encoding.ASCII.GetString(shiftedPassword), -3);
            var cert = new X509Certificate2(Convert.FromBase64String(certificateBase64), password,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            _log.Information(typeof(Program), "Start Server: Port: {0}", _port);

            return cert;
        }

        [STAThread]
        static void Main(string[] args)
        {
            _log = new FileLogger();
            Utils.LOG("WebSocketsServerCmd", "NORVOVAN Ban Hanh: v" + VERSION);

            // first clean existed process
            CloseExistPrecess(APP_NAME);

            // Load app config
            AppConfig.Config(false);

            try
            {
                using (var server =
                    new WebServer(new ServiceFactory(AppConfig.GetExeFolder(), _log), _log))
                {
                    X509Certificate2 cert = null;

                    if (ConfigurationManager.AppSettings["appId"] != null &&
                        ConfigurationManager.AppSettings["appId"].Equals("1")) cert = LoadCertificateForApp1();
                    else if (ConfigurationManager.AppSettings["appId"] != null &&
                             ConfigurationManager.AppSettings["appId"].Equals("2")) cert = LoadCertificateForApp2();
                    else if (ConfigurationManager.AppSettings["appId"] != null &&
                             ConfigurationManager.AppSettings["appId"].Equals("3")) cert = LoadCertificateForApp3();
                    else cert = LoadDefaultCertificate();
                    server.Listen(_port, cert);
                    Utils.LOG("WebSocketsServerCmd", "Online");
                    var server_finished_event = new ManualResetEvent(false);
                    server_finished_event.WaitOne();
                }
            }
            catch (Exception ex)
            {
                _log.Error(typeof(Program), ex);
            }

            Environment.Exit(-1);
        }
    }
}
