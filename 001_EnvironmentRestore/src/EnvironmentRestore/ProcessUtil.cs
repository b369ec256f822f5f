using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace EnvironmentRestore
{
    public static class ProcessUtil
    {
        // the processes that hold the file: those that have it loaded among their modules
        public static List<Process> WhoIsLocking(string path)
        {
            List<Process> processes = new List<Process>();
            // Backslashes become the platform separator first, so a Windows-style path from the
            // caller still resolves before it is compared.
            string fullPath = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
            string fileName = Path.GetFileName(fullPath);
            foreach (Process process in Process.GetProcesses())
            {
                // Reading Modules of a process that has exited or is not accessible throws; the
                // catch skips that process and the scan goes on.
                try
                {
                    foreach (ProcessModule module in process.Modules)
                    {
                        if (!string.Equals(module.ModuleName, fileName, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Mono on Linux gives every module the program's own path as FileName: the loaded file's path is in /proc/<id>/maps
                        if (string.Equals(module.FileName, fullPath, StringComparison.OrdinalIgnoreCase)
                            || (File.Exists("/proc/" + process.Id + "/maps")
                                && File.ReadAllText("/proc/" + process.Id + "/maps").IndexOf(fullPath, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            processes.Add(process);
                            // One matching module is enough, and the break keeps a process from
                            // being added twice.
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return processes;
        }
    }
}
