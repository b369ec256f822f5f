// EnvironmentRestore (issue 8): who holds a file, and the clean-up run as a user runs it (MONO_IOMAP=all mono EnvironmentRestore.exe).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EnvironmentRestore;
using PluginConfig;
using Xunit;

namespace Security.Tests
{
    public class EnvironmentRestoreTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so parallel runs never share files; Dispose
        /// deletes it recursively.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "envrestore-" + Guid.NewGuid().ToString("N"));

        public EnvironmentRestoreTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // on Linux a process has a file loaded when the dynamic loader maps it: a copy of libm preloaded into `sleep`
        Process StartHolding(string file)
        {
            // The libm path is read from this process's own maps, so First throws if the test host
            // has no libm loaded. It is copied so that the mapped file lies inside dir.
            string libm = File.ReadAllLines("/proc/self/maps").Select(l => l.Split(' ').Last()).First(f => f.EndsWith("/libm.so.6"));
            File.Copy(libm, file);
            ProcessStartInfo start = new ProcessStartInfo("sleep", "60") { UseShellExecute = false };
            start.EnvironmentVariables["LD_PRELOAD"] = file;
            return Process.Start(start);
        }

        static void Wait(Func<bool> condition)
        {
            // Polls at most 50 × 100 ms = 5 s and never fails by itself; the assertions that
            // follow catch a timeout.
            for (int i = 0; i < 50 && !condition(); i++)
                System.Threading.Thread.Sleep(100);
        }

        [Fact]
        public void WhoIsLockingFindsTheProcessThatHasTheFileLoaded()
        {
            Process holder = StartHolding(Path.Combine(dir, "InternetExplorerModule.dll"));
            try
            {
                // Waits for the loader to map the file, or WhoIsLocking could run before the
                // holder has it.
                Wait(() => File.ReadAllText("/proc/" + holder.Id + "/maps").Contains("InternetExplorerModule.dll"));
                var processes = ProcessUtil.WhoIsLocking(dir + "\\" + "InternetExplorerModule.dll");
                Assert.Contains(holder.Id, processes.Select(p => p.Id));
                Assert.Empty(ProcessUtil.WhoIsLocking(dir + "\\" + "libm.so.6")); // loaded everywhere, but from another folder
            }
            finally
            {
                // Kill in finally, so a failed assertion does not leave sleep running for 60 s.
                holder.Kill();
            }
        }

        int RunEnvironmentRestore(string workingDirectory = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(dir, "EnvironmentRestore.exe")) { UseShellExecute = false, WorkingDirectory = workingDirectory ?? dir };
            // MONO_IOMAP=all lets mono resolve the program's backslash paths and mismatched letter
            // case.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process run = Process.Start(start);
            // A hung run fails after 60 s instead of blocking the suite.
            Assert.True(run.WaitForExit(60000));
            return run.ExitCode;
        }

        [Fact]
        public void RunFromTheInstallFolderEndsTheSuitesProcessesAndDeletesItsFiles()
        {
            foreach (string file in new[] { "EnvironmentRestore.exe", "PluginProtocol.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
            SoftwareInfo info = AppConfig.LoadSoftInfo();
            string[] suite = { "ico.ico", "InternetExplorerModule.tlb", "SignatureCore.dll", "itextsharp.dll", "Newtonsoft.Json.dll",
                info.AppName + ".exe", info.AppName + ".exe.config" };
            foreach (string file in suite.Concat(new[] { "unrelated.txt" }))
                File.WriteAllText(Path.Combine(dir, file), "x");
            Process holder = StartHolding(Path.Combine(dir, "InternetExplorerModule.dll"));
            // a program running under the branch's name
            string branchDir = Path.Combine(dir, "branch");
            Directory.CreateDirectory(branchDir);
            // A copy of sleep under the branch name, so the process name equals BranchName.
            File.Copy("/bin/sleep", Path.Combine(branchDir, info.BranchName));
            Process branch = Process.Start(new ProcessStartInfo(Path.Combine(branchDir, info.BranchName), "60") { UseShellExecute = false });
            Wait(() => Process.GetProcessesByName(info.BranchName).Length > 0);

            Assert.Equal(0, RunEnvironmentRestore());
            Assert.True(branch.WaitForExit(5000));
            Assert.True(holder.WaitForExit(5000));
            // Only the program itself and the foreign file survive; the ordinal sort makes the
            // comparison independent of directory order.
            Assert.Equal(new[] { "EnvironmentRestore.exe", "unrelated.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray());

            // again, started from another folder, with most files and all processes but the module's holder gone:
            // it ends the holder, deletes what is there and exits quietly
            File.WriteAllText(Path.Combine(dir, "SignatureCore.dll"), "x");
            // The first run deleted PluginProtocol.dll, which the program needs next to it to
            // start again.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginProtocol.dll"), Path.Combine(dir, "PluginProtocol.dll"));
            holder = StartHolding(Path.Combine(dir, "InternetExplorerModule.dll"));
            Wait(() => File.ReadAllText("/proc/" + holder.Id + "/maps").Contains("InternetExplorerModule.dll"));
            Assert.Equal(0, RunEnvironmentRestore(branchDir));
            Assert.True(holder.WaitForExit(5000));
            Assert.Equal(new[] { "EnvironmentRestore.exe", "unrelated.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray());
        }
    }
}
