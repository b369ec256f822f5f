using System;
using System.Runtime.InteropServices;

namespace PrivoRio.Common
{
    /// <summary>
    /// advapi32/crypt32 calls of CertificateHandle and Pdf. Where Windows is missing the call answers false instead of throwing.
    /// </summary>
    public class Crypto
    {
        public const uint PP_KEYEXCHANGE_PIN = 32;
        public const uint PP_SIGNATURE_PIN = 33;

        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContext", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool _CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", EntryPoint = "CryptSetProvParam", SetLastError = true)]
        private static extern bool _CryptSetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, uint dwFlags);

        [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError = true)]
        private static extern bool _CryptReleaseContext(IntPtr hProv, uint dwFlags);

        [DllImport("crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", SetLastError = true)]
        private static extern bool _CryptAcquireCertificatePrivateKey(IntPtr pCert, uint dwFlags, IntPtr pvReserved, ref IntPtr phCryptProv, ref int pdwKeySpec, ref bool pfCallerFreeProv);

        [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", SetLastError = true)]
        private static extern bool _CryptCreateHash(IntPtr hProv, int algid, IntPtr hKey, int dwFlags, ref IntPtr phHash);

        [DllImport("advapi32.dll", EntryPoint = "CryptHashData", SetLastError = true)]
        private static extern bool _CryptHashData(IntPtr hHash, byte[] pbData, int dataLen, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CryptSignHash", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool _CryptSignHash(IntPtr hHash, int dwKeySpec, string sDescription, int dwFlags, byte[] pbSignature, ref int pdwSigLen);

        [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", SetLastError = true)]
        private static extern bool _CryptDestroyHash(IntPtr hHash);

        public static bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags)
        {
            try { return _CryptAcquireContext(ref hProv, pszContainer, pszProvider, dwProvType, dwFlags); }
            catch (Exception ex) { Utils.LOG("Crypto", ex.Message); return false; }
        }

        public static bool CryptSetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, uint dwFlags)
        {
            try { return _CryptSetProvParam(hProv, dwParam, pbData, dwFlags); }
            catch (Exception ex) { Utils.LOG("Crypto", ex.Message); return false; }
        }

        public static bool CryptReleaseContext(IntPtr hProv, uint dwFlags)
        {
            try { return _CryptReleaseContext(hProv, dwFlags); }
            catch (Exception ex) { Utils.LOG("Crypto", ex.Message); return false; }
        }

        public static bool CryptAcquireCertificatePrivateKey(IntPtr pCert, uint dwFlags, IntPtr pvReserved, ref IntPtr phCryptProv, ref int pdwKeySpec, ref bool pfCallerFreeProv)
        {
            try { return _CryptAcquireCertificatePrivateKey(pCert, dwFlags, pvReserved, ref phCryptProv, ref pdwKeySpec, ref pfCallerFreeProv); }
            catch (Exception ex) { Utils.LOG("Crypto", ex.Message); return false; }
        }

        public static bool CryptCreateHash(IntPtr hProv, int algid, IntPtr hKey, int dwFlags, ref IntPtr phHash)
        {
            try { return _CryptCreateHash(hProv, algid, hKey, dwFlags, ref phHash); }
            catch (Exception ex) { Utils.LOG("Crypto", ex.Message); return false; }
        }

        public static bool CryptHashData(IntPtr hHash, byte[] pbData, int dataLen, int flags)
        {
            try { return _CryptHashData(hHash, pbData, dataLen, flags); }
            catch (Exception ex) { Utils.LOG("Crypto", ex.Message); return false; }
        }

        public static bool CryptSignHash(IntPtr hHash, int dwKeySpec, string sDescription, int dwFlags, byte[] pbSignature, ref int pdwSigLen)
        {
            try { return _CryptSignHash(hHash, dwKeySpec, sDescription, dwFlags, pbSignature, ref pdwSigLen); }
            catch (Exception ex) { Utils.LOG("Crypto", ex.Message); return false; }
        }

        public static bool CryptDestroyHash(IntPtr hHash)
        {
            try { return _CryptDestroyHash(hHash); }
            catch (Exception ex) { Utils.LOG("Crypto", ex.Message); return false; }
        }
    }
}
