// Stand-in for Windows' service control manager (CreateService / StartService / ControlService /
// DeleteService / QueryServiceStatus), which cannot be had off Windows.
// An installed service is a record <temp>/ServiceControl/<name>.service (executable, display name).
// Start runs `mono-service --no-daemon -l:<name>.lock -m:<name> <exe>` in the background (output to
// <name>.log) and fails, as Windows does, when the exe is missing or the process ends at once; Stop
// sends `kill -TERM` to the pid in the lock file; a service runs while that pid is a live mono-service
// process.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ServiceControl
{
    public enum ServiceState
    {
        NotInstalled,
        Stopped,
        Running
    }

    public static class ServiceManager
    {
        private const int nWaitMilliseconds = 15000;
        private const int nSettleMilliseconds = 2000;

        private static string Folder
        {
            get { return Path.Combine(Path.GetTempPath(), "ServiceControl"); }
        }

        private static string RecordFile(string strName)
        {
            return Path.Combine(Folder, strName + ".service");
        }

        private static string LockFile(string strName)
        {
            return Path.Combine(Folder, strName + ".lock");
        }

        public static void Install(string strExe, string strName, string strDisplayName)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(RecordFile(strName), new[] { strExe, strDisplayName });
        }

        public static void Remove(string strName)
        {
            if (!File.Exists(RecordFile(strName)))
            {
                throw new InvalidOperationException("Service " + strName + " is not installed.");
            }
            File.Delete(RecordFile(strName));
            if (RunningPid(strName) == 0)
            {
                File.Delete(LockFile(strName));
            }
        }

        public static ServiceState Query(string strName)
        {
            if (!File.Exists(RecordFile(strName)))
            {
                return ServiceState.NotInstalled;
            }
            return RunningPid(strName) > 0 ? ServiceState.Running : ServiceState.Stopped;
        }

        public static void Start(string strName)
        {
            if (!File.Exists(RecordFile(strName)))
            {
                throw new InvalidOperationException("Service " + strName + " is not installed.");
            }
            if (RunningPid(strName) > 0)
            {
                throw new InvalidOperationException("Service " + strName + " is already running.");
            }
            string strExe = File.ReadAllLines(RecordFile(strName))[0];
            if (!File.Exists(strExe))
            {
                throw new InvalidOperationException("Cannot start service " + strName + " on computer '.'.", new Win32Exception(2));
            }
            // mono-service writes its pid over the start of an existing lock file without truncating it.
            File.Delete(LockFile(strName));

            // sh runs the script with the values as $1..$4 and replaces itself with mono-service (same pid).
            string strScript = "exec mono-service --no-daemon \"-l:$1\" \"-m:$2\" \"$3\" </dev/null >>\"$4\" 2>&1";
            var psi = new ProcessStartInfo("/bin/sh", string.Join(" ", Quote("-c"), Quote(strScript), "sh", Quote(LockFile(strName)), Quote(strName), Quote(strExe), Quote(Path.Combine(Folder, strName + ".log"))))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(strExe))
            };
            Process objProcess = Process.Start(psi);

            // Like a start request, this returns once the service runs: its pid is in the lock file and it is
            // still running a moment later (mono-service writes the lock file before it loads the program).
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < nWaitMilliseconds && !objProcess.HasExited && RunningPid(strName) != objProcess.Id)
            {
                Thread.Sleep(100);
            }
            if (objProcess.WaitForExit(nSettleMilliseconds))
            {
                throw new InvalidOperationException("Cannot start service " + strName + " on computer '.'.", new Win32Exception(1067));
            }
        }

        public static void Stop(string strName)
        {
            int nPid = RunningPid(strName);
            if (nPid <= 0)
            {
                throw new InvalidOperationException("Service " + strName + " is not running.");
            }
            Process.Start(new ProcessStartInfo("kill", "-TERM " + nPid) { UseShellExecute = false }).WaitForExit();

            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < nWaitMilliseconds && RunningPid(strName) > 0)
            {
                Thread.Sleep(100);
            }
        }

        private static string Quote(string strArgument)
        {
            return "\"" + strArgument.Replace("\"", "\\\"") + "\"";
        }

        // The pid in the lock file when it is a live mono-service process, else 0.
        private static int RunningPid(string strName)
        {
            int nPid;
            try
            {
                if (!int.TryParse(File.ReadAllText(LockFile(strName)).Trim('\0', ' ', '\n'), out nPid))
                {
                    return 0;
                }
                // A process that has ended (or a zombie) has an empty command line.
                string strCmdLine = File.ReadAllText("/proc/" + nPid + "/cmdline");
                return strCmdLine.Contains("mono-service") ? nPid : 0;
            }
            catch (IOException)
            {
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return 0;
            }
        }
    }
}
