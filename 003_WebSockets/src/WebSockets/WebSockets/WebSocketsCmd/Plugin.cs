using System;
using System.Diagnostics;
using System.Windows.Forms;
using WebSockets;
using PluginConfig;
using System.Threading;
using WebSockets.Server;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using PrivoRio.Common;
using WebSocketsCmd.Server;
using WebSockets.Common;
using System.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.CompilerServices;
using FileLogging;
using ServiceHosting;
using WebSocketsCmd.Properties;

namespace WebSocketsCmd
{
    public class Program
    {
        public const string APP_NAME = "NORVOVAN-CA Plugin";
        public static string VERSION = "x.x.x.x";
        public const string BRANCH_NAME = "CALROTEC-CA Plugin";
        private static NotifyIcon notifyIcon1;
        private static IWebSocketLogger logger;

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool IsAlreadyRunning()
        {
            Process[] processes = Process.GetProcessesByName("NORVOVAN-CA Plugin");
            return processes.Length > 1;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void KillOtherInstances(string processName)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName(processName);
                int currentPid = Process.GetCurrentProcess().Id;
                foreach (Process process in processes)
                {
                    if (!process.Id.Equals(currentPid))
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(typeof(Program), ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ShiftCharacters(string text, short offset)
        {
            Int32 unicodeLimit = Convert.ToInt32(65535);
            Int32 unicodeFirstLimit = Convert.ToInt32(0);
            char[] chars = text.ToCharArray();

            for (int j = 0; j < chars.Length; j++)
            {
                Int32 ch = Convert.ToInt32(chars[j]) + offset;
                if (ch > unicodeLimit)
                {
                    ch -= unicodeLimit;
                }
                else if (ch < unicodeFirstLimit)
                {
                    ch += unicodeLimit;
                }

                chars[j] = Convert.ToChar(ch);

            }

            return new string(chars);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ConvertToUnsecureString(SecureString securePassword)
        {
            if (securePassword == null)
                throw new ArgumentNullException(nameof(securePassword));

            IntPtr unmanagedString = IntPtr.Zero;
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
        private static X509Certificate2 LoadMediumCertificate()
        {
            var s1 = new SecureString();
            Array.ForEach(("HX2oomrjDzqdT4OGpeBss" + "HMfsFEA" + "z_GkLQcwnr_E3FAc" + "hV30").ToCharArray(), s1.AppendChar);
            s1.MakeReadOnly();
            SecureString s = new SecureString();
            Array.ForEach(("PvrwA3rkJE" + 1 + "t3cnGbeK9" + "tI5q3rKL0A" + "LV" + 1 + "HIgGGaco" + "VsesH3aVzq" + "CKVZd" + "r_DWvoz7" + "wtx_4" + "EJZMne7c").ToCharArray(), s.AppendChar);
            s.MakeReadOnly();

            byte[] bf = Convert.FromBase64String(ConvertToUnsecureString(s));
            byte[] bf2 = Convert.FromBase64String(ConvertToUnsecureString(s1));
            string o = ShiftCharacters(System.Text.Encoding.ASCII.GetString(bf2), -3);
            string o4 = ShiftCharacters(System.Text.Encoding.ASCII.GetString(bf), -3);
            var certificate = new X509Certificate2(Convert.FromBase64String(o), o4);
            logger.Information(typeof(Program), "[WebServer] SSL certification = medium");
            return certificate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static X509Certificate2 LoadBasicCertificate()
        {
            var s1 = new SecureString();
            Array.ForEach(("PC" + "t_mewmJj" + "sPreI" + "NSN9AieWmb1" + 0 + "RlbRRUVJgu" + "woN" + "aYk7w5m" + "H4TJ" + "eA5G6yPs" + "Bf4Y7Z" + 4 + "JX0StES" + "3GiUA").ToCharArray(), s1.AppendChar);
            s1.MakeReadOnly();
            SecureString s = new SecureString();
            Array.ForEach(("PvrwA3rkJE" + 1 + "t3cnGbeK9" + "tI5q3rKL0A" + "LV" + 1 + "HIgGGaco" + "VsesH3aVzq" + "CKVZd" + "r_DWvoz7" + "wtx_4" + "EJZMne7c").ToCharArray(), s.AppendChar);
            s.MakeReadOnly();

            byte[] bf = Convert.FromBase64String(ConvertToUnsecureString(s));
            byte[] bf2 = Convert.FromBase64String(ConvertToUnsecureString(s1));
            string o = ShiftCharacters(System.Text.Encoding.ASCII.GetString(bf2), -3);
            string o4 = ShiftCharacters(System.Text.Encoding.ASCII.GetString(bf), -3);
            var certificate = new X509Certificate2(Convert.FromBase64String(o), o4);
            logger.Information(typeof(Program), "[WebServer] SSL certification = medium");
            return certificate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static X509Certificate2 LoadOuterCertificate()
        {
            var s1 = new SecureString();
            Array.ForEach(("cAijYyGwbCpJ" + "gJy" + 8 + "75PY9A" + "C97" + 4 + "ok7Q4Fk" + "QLtk_oq" + 4 + "EpqM3uNaD" + "7ANQ6" + "jD5K" + "2868Ee8l" + "DgmU_OOZ" + 3 + "wVk0Q").ToCharArray(), s1.AppendChar);
            s1.MakeReadOnly();
            SecureString s = new SecureString();
            Array.ForEach(("PvrwA3rkJE" + 1 + "t3cnGbeK9" + "tI5q3rKL0A" + "LV" + 1 + "HIgGGaco" + "VsesH3aVzq" + "CKVZd" + "r_DWvoz7" + "wtx_4" + "EJZMne7c").ToCharArray(), s.AppendChar);
            s.MakeReadOnly();

            byte[] bf = Convert.FromBase64String(ConvertToUnsecureString(s));
            byte[] bf2 = Convert.FromBase64String(ConvertToUnsecureString(s1));
            string o = ShiftCharacters(System.Text.Encoding.ASCII.GetString(bf2), -3);
            string o4 = ShiftCharacters(System.Text.Encoding.ASCII.GetString(bf), -3);
            var certificate = new X509Certificate2(Convert.FromBase64String(o), o4);
            logger.Information(typeof(Program), "[WebServer] SSL certification = medium");
            return certificate;
        }

        [STAThread]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Main(string[] args)
        {
            logger = new FileWebSocketLogger();
            Utils.LOG("CALROTEC", "StartService CALROTEC");
            int[] ports = { 4433, 4434, 4435, 9201, 9202 };

            KillOtherInstances("NORVOVAN-CA Plugin");
            KillOtherInstances("WebSocketsCmd");

            AppConfig.Config(false);
            int portIndex = 0;
            do
            {
                try
                {
                    using (var webServer = new WebServer(new SigningServiceFactory(AppDomain.CurrentDomain.BaseDirectory, logger), logger))
                    {
                        X509Certificate2 X509Certificate2 = null;
                        if (ConfigurationManager.AppSettings["SSL"] == null) {
                                X509Certificate2 = LoadMediumCertificate();
                        }else if (ConfigurationManager.AppSettings["SSL"].Equals("OUTER"))
                        {
                            X509Certificate2 = LoadOuterCertificate();
                        }
                        else if (ConfigurationManager.AppSettings["SSL"] != null && ConfigurationManager.AppSettings["SSL"].Equals("BASIC")) {
                            X509Certificate2 = LoadBasicCertificate();
                        }else
                        {
                            X509Certificate2 = LoadMediumCertificate();
                        }
                        
                        webServer.Listen(ports[portIndex], X509Certificate2);
                        if (args == null || args.Length == 0
                            || !args[0].Equals("-HIDDEN_CONSOLE"))
                        {
                            try
                            {
                                notifyIcon1 = new NotifyIcon();
                                notifyIcon1.BalloonTipTitle = "WebSocketsCmd";
                                if (ConfigurationManager.AppSettings["Version"] != null)
                                {
                                    VERSION = ConfigurationManager.AppSettings["Version"];
                                }
                                notifyIcon1.BalloonTipText = "WebSocketsCmd" + VERSION + " started";
                                notifyIcon1.Icon = new System.Drawing.Icon(AppDomain.CurrentDomain.BaseDirectory + "icon.ico");
                                notifyIcon1.Visible = true;
                                notifyIcon1.ShowBalloonTip(300);
                                new Thread(() =>
                               {
                                   Thread.CurrentThread.IsBackground = true;
                                   Thread.Sleep(3000);
                                   notifyIcon1.Visible = false;
                               }).Start();
                            }
                            catch (Exception iconEx)
                            {
                                Utils.LOG("NotifyIcon", iconEx.Message);
                            }
                        }

                        Utils.LOG("CALROTEC", "Startup");

                        new ManualResetEvent(false).WaitOne();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(typeof(Program), ex);
                    portIndex++;
                }
            } while (portIndex < ports.Length);
            Environment.Exit(-1);
        }

    }

}
