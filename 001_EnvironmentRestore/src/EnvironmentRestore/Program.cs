/*
 * Stops the signing application's processes and deletes its files from the executable's folder.
 * Process names come from PluginConfig settings; those processes are killed, then any process that
 * ProcessUtil.WhoIsLocking reports for the module DLL. After that, each listed file and the app's
 * exe and config file are deleted, each in its own try block, so one failure skips only that step.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace EnvironmentRestore
{
    class Program
    {
        static string APP_NAME = "Sample Sign";
        static string BRANCH_NAME = "Sample Sign";
        static string UPDATE_APP_NAME = "Sample Sign Updater";
        static string PLUGIN_AGENT_NAME = "Sample Sign Agent";

        static readonly string InternetExplorerModule = "InternetExplorerModule.dll";
        static readonly string[] Files = new string[] { "ico.ico", "InternetExplorerModule.dll", "InternetExplorerModule.tlb", "PluginProtocol.dll",
            "SignatureCore.dll", "itextsharp.dll", "Newtonsoft.Json.dll", "user32.dll", "WindowsBase.dll"};

        static void Main(string[] args)
        {
            // If loading the settings throws, the outer catch ends the program and nothing is
            // killed or deleted.
            try
            {
                PluginConfig.SoftwareInfo info = PluginConfig.AppConfig.LoadSoftInfo();

                // đọc thông tin cấu hình
                APP_NAME = info.AppName;
                BRANCH_NAME = info.BranchName;
                UPDATE_APP_NAME = info.UpdateAppName;
                PLUGIN_AGENT_NAME = info.PluginAgent;

                // Processes are stopped before deletion so they no longer hold the files open; an
                // exception here skips the remaining kills, but deletion still runs.
                try
                {
                    PluginConfig.AppConfig.KillProcess(Process.GetProcessesByName(BRANCH_NAME));
                    PluginConfig.AppConfig.KillProcess(Process.GetProcessesByName(UPDATE_APP_NAME));
                    PluginConfig.AppConfig.KillProcess(Process.GetProcessesByName(PLUGIN_AGENT_NAME));
                    var processes = ProcessUtil.WhoIsLocking(PluginConfig.AppConfig.GetExeFolder() + "\\" + InternetExplorerModule);
                    // A null or empty result means no process is holding the DLL.
                    if(processes != null && processes.Count > 0)
                    {
                        PluginConfig.AppConfig.KillProcess(processes.ToArray());
                    }
                    
                }
                catch (Exception) { }

                DirectoryInfo folder = new DirectoryInfo(PluginConfig.AppConfig.GetExeFolder());

                // Each delete has its own catch, so one locked file does not stop the rest.
                foreach (var file in Files)
                {
                    try
                    {
                        File.Delete(folder.ToString() + @"\" + file);
                    }
                    catch (Exception) { }
                }
                try
                {
                    // The executable name comes from AppName; "Sample Sign" gives "Sample
                    // Sign.exe".
                    File.Delete(folder.ToString() + @"\" + APP_NAME + ".exe");
                }
                catch (Exception) { }
                try
                {
                    File.Delete(folder.ToString() + @"\" + APP_NAME + ".exe.config");
                }
                catch (Exception) { }

            }
            catch (Exception) { }
        }
    }
}
