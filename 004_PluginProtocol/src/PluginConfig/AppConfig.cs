using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace PluginConfig
{
    public class SoftwareInfo
    {
        public string AppName { get; set; }
        public string BranchName { get; set; }
        public string UpdateAppName { get; set; }
        public string PluginAgent { get; set; }
    }

    public static class AppConfig
    {
        // SoftInfo.txt (key=value lines) is built into PluginProtocol.dll as this resource
        private const string SoftInfoResource = "PluginConfig.SoftInfo.txt";

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // shows or hides the program's console window (the programs call it with false);
        // where there is no Windows console the call cannot be made and nothing happens
        public static void Config(bool showConsole)
        {
            try
            {
                IntPtr console = GetConsoleWindow();
                if (console != IntPtr.Zero)
                    ShowWindow(console, showConsole ? 5 : 0);
            }
            catch (Exception)
            {
            }
        }

        public static string GetExeFolder()
        {
            // BaseDirectory ends with a separator; trimming it lets callers join with their own,
            // so C:\App\ becomes C:\App.
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        /// <summary>
        /// Properties stay null for keys not present, and a key given twice keeps its last value.
        /// If the resource is missing the stream is null and the StreamReader constructor throws.
        /// </summary>
        public static SoftwareInfo LoadSoftInfo()
        {
            SoftwareInfo info = new SoftwareInfo();
            using (Stream stream = typeof(AppConfig).Assembly.GetManifestResourceStream(SoftInfoResource))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int separator = line.IndexOf('=');
                    if (separator < 0)
                        continue;
                    // Splits at the first '=', so a value may itself contain '='; keys and values
                    // are trimmed, unknown keys ignored.
                    string value = line.Substring(separator + 1).Trim();
                    switch (line.Substring(0, separator).Trim())
                    {
                        case "AppName": info.AppName = value; break;
                        case "BranchName": info.BranchName = value; break;
                        case "UpdateAppName": info.UpdateAppName = value; break;
                        case "PluginAgent": info.PluginAgent = value; break;
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Each process gets up to 5 seconds to exit; failures, such as a process that already
        /// ended, are swallowed so the rest are still killed.
        /// </summary>
        public static void KillProcess(Process[] processes)
        {
            foreach (Process process in processes)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
