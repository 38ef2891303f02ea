// Test driver for the installer app (SSMInstallUpgradeApp): runs its install or its upgrade as the app's form does,
// as the entry program of the test output folder, which holds the app's payload (SSM Setup Files).
using System;
using System.ComponentModel;
using System.Threading;
using SSMInstallUpgradeApp;

namespace InstallerDriver
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args[0] == "install")
            {
                var process = new SSMInstallUpgradeProcess(new MainForm());
                process.GetUsername();
                process.ProcessInstall();
                return 0;
            }

            var upgrade = new SSMInstallUpgradeProcess(null);
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            var done = new ManualResetEvent(false);
            object result = null;
            worker.DoWork += (s, e) => MainForm.Upgrade(upgrade, worker, e);
            worker.ProgressChanged += (s, e) => Console.WriteLine(e.UserState);
            worker.RunWorkerCompleted += (s, e) =>
            {
                result = e.Error ?? e.Result;
                done.Set();
            };
            worker.RunWorkerAsync();
            done.WaitOne();
            Console.WriteLine("Result: " + result);
            return true.Equals(result) ? 0 : 2;
        }
    }
}
