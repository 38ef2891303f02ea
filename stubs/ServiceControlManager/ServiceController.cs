// Stand-in for the Windows service control manager, as System.ServiceProcess.ServiceController
// shows it (Mono's throws NotImplementedException on Linux). SimsServiceHost.Installers.CustomAction and SSMInstallUpgradeApp build against this in
// place of System.ServiceProcess; it holds only the members they call, plus Create/Delete for
// the setup stand-in. The registered services are kept in services.txt (one line each: name,
// display name, program path, tab-separated) in the folder named by SERVICE_CONTROL_FOLDER
// (default <CommonApplicationData>/ServiceControlManager). A service runs as its program under
// mono-service, with MONO_IOMAP=all and generic sharing off (see README); mono-service's lock file <name>.lock holds its process id.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private int _stoppedProcessId;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public string DisplayName => Entry()[1];

        public ServiceControllerStatus Status
        {
            get
            {
                Entry();
                if (ProcessId() > 0)
                    return ServiceControllerStatus.Running;

                // mono-service removes its lock file once OnStop returns: the service has stopped when its process has ended.
                return IsServiceProcess(_stoppedProcessId) ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Stopped;
            }
        }

        public static ServiceController[] GetServices()
        {
            return ReadServices().Select(s => new ServiceController(s[0])).ToArray();
        }

        public void Start()
        {
            var entry = Entry();
            if (ProcessId() > 0)
                throw new InvalidOperationException($"Service {ServiceName} is already running.");

            File.Delete(LockFile);
            // Debian's mono-service script splits its arguments at spaces: sh runs its mono-service.exe in the background as it does, each argument whole.
            var monoService = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "mono-service.exe");
            var startInfo = new ProcessStartInfo("sh")
            {
                Arguments = $"-c 'exec mono \"$0\" \"$@\" </dev/null >/dev/null 2>&1 &' \"{monoService}\" -l:\"{LockFile}\" -d:\"{Path.GetDirectoryName(entry[2])}\" -n:{ServiceName} \"{entry[2]}\"",
                UseShellExecute = false
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["MONO_ENV_OPTIONS"] = "-O=-gshared";
            using (var process = Process.Start(startInfo))
                process.WaitForExit();

            // mono-service goes to the background; the service is started once its lock file names it.
            var waited = Stopwatch.StartNew();
            while (ProcessId() <= 0 && waited.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(100);
        }

        public void Stop()
        {
            Entry();
            var pid = ProcessId();
            if (pid <= 0)
                throw new InvalidOperationException($"Service {ServiceName} is not running.");

            _stoppedProcessId = pid;
            using (var kill = Process.Start(new ProcessStartInfo("kill", pid.ToString()) { UseShellExecute = false }))
                kill.WaitForExit();
        }

        // The real one closes its handle to the service control manager; this one holds none.
        public void Dispose()
        {
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            var waited = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (waited.Elapsed > TimeSpan.FromMinutes(2))
                    throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus}.");
                Thread.Sleep(250);
            }
            if (desiredStatus == ServiceControllerStatus.Stopped)
                File.Delete(LockFile);
        }

        private string LockFile => Path.Combine(ServiceControlManager.Folder, ServiceName + ".lock");

        private string[] Entry()
        {
            var entry = ReadServices().FirstOrDefault(s => s[0].Equals(ServiceName, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
            return entry;
        }

        // The process id in the lock file, when that process is alive; else 0.
        private int ProcessId()
        {
            int pid;
            try
            {
                if (!File.Exists(LockFile) || !int.TryParse(File.ReadAllText(LockFile).Trim(), out pid))
                    return 0;
            }
            catch (IOException)
            {
                return 0;
            }

            return IsServiceProcess(pid) ? pid : 0;
        }

        private static bool IsServiceProcess(int pid)
        {
            var cmdline = $"/proc/{pid}/cmdline";
            try
            {
                return File.Exists(cmdline) && File.ReadAllText(cmdline).Contains("mono-service");
            }
            catch (IOException)
            {
                return false;
            }
        }

        internal static string[][] ReadServices()
        {
            var file = ServiceControlManager.ServicesFile;
            return File.Exists(file)
                ? File.ReadAllLines(file).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToArray()
                : new string[0][];
        }
    }

    // What the setup stand-in uses to register and remove a service.
    public static class ServiceControlManager
    {
        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("SERVICE_CONTROL_FOLDER");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ServiceControlManager");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        internal static string ServicesFile => Path.Combine(Folder, "services.txt");

        public static void Create(string name, string displayName, string programPath)
        {
            Delete(name);
            File.AppendAllLines(ServicesFile, new[] { $"{name}\t{displayName}\t{Path.GetFullPath(programPath)}" });
        }

        public static void Delete(string name)
        {
            var others = ServiceController.ReadServices().Where(s => !s[0].Equals(name, StringComparison.OrdinalIgnoreCase));
            File.WriteAllLines(ServicesFile, others.Select(s => string.Join("\t", s)));
        }
    }
}
