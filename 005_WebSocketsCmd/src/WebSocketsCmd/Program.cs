using System;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;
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

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool isOpened()
        {
            if (Process.GetProcessesByName(APP_NAME).Length > 1)
                return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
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

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string strEncrypt(string strEncryptTemp, short iKey)
        {
            int MAX = Convert.ToInt32('\uFFFF');
            int MIN = Convert.ToInt32('\0');
            var r = strEncryptTemp.ToCharArray();
            for (var iIndex = 0; iIndex < r.Length; iIndex++)
            {
                var temp = Convert.ToInt32(r[iIndex]) + iKey;
                if (temp > MAX)
                    temp = temp - MAX;
                else if (temp < MIN) temp = temp + MAX;
                r[iIndex] = Convert.ToChar(temp);
            }

            return new string(r);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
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

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static X509Certificate2 LoadDefaultCertificate()
        {
            var password = new SecureString();
            Array.ForEach("<CERTIFICATE_DATA_DEFAULT>".ToCharArray(), password.AppendChar);
            password.MakeReadOnly();
            var pwTemp = new SecureString();
            Array.ForEach("<CERTIFICATE_PASSWORD>".ToCharArray(), pwTemp.AppendChar);
            pwTemp.MakeReadOnly();
            var userName = Convert.FromBase64String(ConvertToUnsecureString(pwTemp));
            var p1 = Convert.FromBase64String(ConvertToUnsecureString(password));
            var pwFinal = strEncrypt(Encoding.ASCII.GetString(p1), -3);
            var userFinal = strEncrypt(Encoding.ASCII.GetString(userName), -3);
            var cert = new X509Certificate2(Convert.FromBase64String(pwFinal), userFinal);

            _log.Information(typeof(Program), "Start Server: Port: {0}", _port);

            return cert;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static X509Certificate2 LoadCertificateForApp2()
        {
            var password = new SecureString();
            Array.ForEach("<CERTIFICATE_DATA_2>".ToCharArray(), password.AppendChar);
            password.MakeReadOnly();
            var pwTemp = new SecureString();
            Array.ForEach("<CERTIFICATE_PASSWORD>".ToCharArray(), pwTemp.AppendChar);
            pwTemp.MakeReadOnly();
            var userName = Convert.FromBase64String(ConvertToUnsecureString(pwTemp));
            var p1 = Convert.FromBase64String(ConvertToUnsecureString(password));
            var pwFinal = strEncrypt(Encoding.ASCII.GetString(p1), -3);
            var userFinal = strEncrypt(Encoding.ASCII.GetString(userName), -3);
            var cert = new X509Certificate2(Convert.FromBase64String(pwFinal), userFinal);

            _log.Information(typeof(Program), "Start Server: Port: {0}", _port);

            return cert;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static X509Certificate2 LoadCertificateForApp1()
        {
            var password = new SecureString();
            Array.ForEach("<CERTIFICATE_DATA_1>".ToCharArray(), password.AppendChar);
            password.MakeReadOnly();
            var pwTemp = new SecureString();
            Array.ForEach("<CERTIFICATE_PASSWORD>".ToCharArray(), pwTemp.AppendChar);
            pwTemp.MakeReadOnly();
            var userName = Convert.FromBase64String(ConvertToUnsecureString(pwTemp));
            var p1 = Convert.FromBase64String(ConvertToUnsecureString(password));
            var pwFinal = strEncrypt(Encoding.ASCII.GetString(p1), -3);
            var userFinal = strEncrypt(Encoding.ASCII.GetString(userName), -3);
            var cert = new X509Certificate2(Convert.FromBase64String(pwFinal), userFinal);

            _log.Information(typeof(Program), "Start Server: Port: {0}", _port);

            return cert;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static X509Certificate2 LoadCertificateForApp3()
        {
            var password = new SecureString();
            Array.ForEach("<CERTIFICATE_DATA_2>".ToCharArray(), password.AppendChar);
            password.MakeReadOnly();
            var pwTemp = new SecureString();
            Array.ForEach("<CERTIFICATE_PASSWORD>".ToCharArray(), pwTemp.AppendChar);
            pwTemp.MakeReadOnly();
            var userName = Convert.FromBase64String(ConvertToUnsecureString(pwTemp));
            var p1 = Convert.FromBase64String(ConvertToUnsecureString(password));
            var pwFinal = strEncrypt(Encoding.ASCII.GetString(p1), -3);
            var userFinal = strEncrypt(Encoding.ASCII.GetString(userName), -3);
            var cert = new X509Certificate2(Convert.FromBase64String(pwFinal), userFinal,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            _log.Information(typeof(Program), "Start Server: Port: {0}", _port);

            return cert;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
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
