/*
 * Installs or updates the package named "SimsDataService.Package" through the injected sub-service
 * manager, either once or repeatedly on a cron schedule. It also decides whether the host service
 * has been upgraded. It does this by comparing the version in the installed manifest, found
 * through the service's registry ImagePath, with the highest version-named folder under the data
 * store's Packages folder. The static IsSSMUpgraded flag is shared by all instances and stops a
 * second upgrade-triggered install once one has succeeded. Every step writes a timestamped line to
 * a log file, and most methods catch and log their own exceptions instead of throwing.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using NCrontab;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;
using System.Collections.Generic;

namespace SimsServiceHost.Common.Services.Client
{
    public class DexPackageAutoInstaller : IDexPackageAutoInstaller
    {
        /// <summary>
        /// Static, so it is shared by every instance. It is set to true only after an
        /// upgrade-triggered install succeeds, which makes CheckIfSSMUpgraded skip its check on
        /// later calls.
        /// </summary>
        public static bool IsSSMUpgraded = false;
        private static string dataStoreLocation = ConfigurationManager.AppSettings["dataStoreLocation"];
        /// <summary>
        /// Parent folder whose subfolders are named by version; GetLatestSSMVersion picks the
        /// highest of them.
        /// </summary>
        private string _hostFolder = dataStoreLocation + "\\Packages\\HostService\\SimsServiceHost";
        private ISubServiceManager _subServiceManager;
        
        /// <summary>
        /// The running schedule loop. It is null before the first scheduled run and after a
        /// failure, and GetDexInstalltionTaskStatus reads it.
        /// </summary>
        private Task _scheduleUpdate;

        public DexPackageAutoInstaller(ISubServiceManager subServiceManager)
        {
            _subServiceManager = subServiceManager;
        }

        private void InstallOrUpdateDex()
        {
            const string dexPackageName = "SimsDataService.Package";
            IEnumerable<AvailablePackagesWithSchoolSimsVersionCheck> availablePackages = _subServiceManager.CheckForPackages();
            // A null package list yields null here, so nothing is installed. Ordering uses
            // CurrentVersion, but the install identifier below is built from Version.
            var dexPackage = availablePackages?.Where(x => x.FullyQualifiedName.Equals(dexPackageName)).OrderByDescending(x => x.CurrentVersion).FirstOrDefault();
            if (dexPackage != null)
            {
                _subServiceManager.Install(dexPackage.FullyQualifiedName + "." + dexPackage.Version);
            }
        }

        public async Task AutoInstallAndUpdateDexPackage(string cronExpression, bool isNewSchoolInserted)
        {
            try
            {
                // A null cron expression with a new school triggers one immediate install and no
                // schedule. A null expression without a new school reaches CrontabSchedule.Parse
                // instead, and the resulting exception is caught and logged below.
                if (cronExpression == null && isNewSchoolInserted)
                {
                    InstallOrUpdateDex();
                    return;
                }
                var cts = new CancellationTokenSource();
                var token = cts.Token;
                CrontabSchedule schedule;
                _scheduleUpdate = Task.Run(async () =>
                {
                    // The expression is re-parsed on every pass. Each pass sleeps until the next
                    // UTC occurrence after the current time and then installs. Any exception ends
                    // the loop and comes out of the await below.
                    while (!token.IsCancellationRequested)
                    {
                        schedule = CrontabSchedule.Parse(cronExpression);
                        var nextOccurence = schedule.GetNextOccurrence(DateTime.UtcNow);
                        await Task.Delay(nextOccurence - DateTime.UtcNow, token);
                        InstallOrUpdateDex();
                    }
                });
                await _scheduleUpdate;
            }
            catch (Exception ex)
            {
                // Clearing the task makes GetDexInstalltionTaskStatus report Canceled after a
                // failure.
                _scheduleUpdate = null;
                WriteLogs("Error in AutoInstallAndUpdateDexPackage " + ex.Message);
            }

        }

        public TaskStatus GetDexInstalltionTaskStatus()
        {
            if (_scheduleUpdate != null)
            {
                return _scheduleUpdate.Status;
            }
            // Canceled is reported both when no schedule was ever started and when the last one
            // failed.
            return TaskStatus.Canceled;
        }

        private string GetPathForExe(string fileName)
        {
            string fileLocationRegistryPath = "SYSTEM\\CurrentControlSet\\Services";
            string path = string.Empty;
            try
            {
                WriteLogs("Getting path of SSM from registry started");
                RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\{1}", fileLocationRegistryPath, fileName));

                object pathOfSubService = null;
                if (key != null)
                {
                    pathOfSubService = key.GetValue("ImagePath");
                    key.Close();
                }
                if (pathOfSubService != null)
                {
                    WriteLogs("Path from registry " + pathOfSubService.ToString());
                    WriteLogs("Making proper path to get version started");
                    // Splits the ImagePath on backslashes and keeps every segment that does not
                    // contain "exe", with quotes stripped and a trailing backslash added. For
                    // example, "C:\A\B\Svc.exe" becomes "C:\A\B\". The result is an empty string
                    // when the key or value is missing.
                    foreach (string val in pathOfSubService.ToString().Split('\\'))
                    {
                        if (!(val.Contains("exe")))
                        {
                            path = path + val.Replace("\"", "") + "\\";
                        }
                    }
                    WriteLogs("Making proper path to get version ended");
                }
            }
            catch (Exception ex)
            {
                WriteLogs("Error in GetPathForExe - " + ex.Message);
            }
            WriteLogs("Getting path of SSM from registry ended. Path is " + path);
            return path;
        }

        public Version GetSSMVersionFromProgramFiles()
        {
            // This default is returned whenever the path or manifest cannot be read or parsed.
            Version subServiceVersion = new Version("1.0.0.0");
            try
            {
                WriteLogs("Checking SSM version from program files started");
                string path = GetPathForExe("SIMSServicesManager");
                if (path != null)
                {
                    path = path.Replace("\\SimsServiceHost.Service.exe", "");
                    // If the folder path contains "SimsServiceHost.Service", that part is swapped
                    // for "SimsServiceHost", so "C:\A\SimsServiceHost.Service\" reads
                    // "C:\A\SimsServiceHost\manifest.subservice". Otherwise
                    // "SimsServiceHost\manifest.subservice" is appended to the path.
                    var manifestText = File.ReadAllText(path.Contains("SimsServiceHost.Service") ? path.Replace("SimsServiceHost.Service", "SimsServiceHost") + "manifest.subservice" : path + "SimsServiceHost" + "\\" + "manifest.subservice");
                    PackageManifest manifest = JsonConvert.DeserializeObject<PackageManifest>(manifestText);
                    if (manifest != null)
                    {
                        subServiceVersion = manifest.Version;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogs("Error in GetSSMVersionFromProgramFiles - " + ex.Message);
            }
            WriteLogs("Checking SSM version from program files ended. Version is " + subServiceVersion.ToString());
            return subServiceVersion;
        }

        private Version GetLatestSSMVersion()
        {
            Version latestSubServiceVersion = new Version("1.0.0.0");
            try
            {
                WriteLogs("Getting latest version from ProgramData started");
                if (Directory.Exists(_hostFolder))
                {
                    var dir = new DirectoryInfo(_hostFolder);
                    var latestDir = dir.GetDirectories().OrderByDescending(x =>
                    {
                        Version folderVersion;
                        return Version.TryParse(x.Name, out folderVersion) ? folderVersion : null;
                    }).FirstOrDefault();
                    if (latestDir != null)
                    {
                        latestSubServiceVersion = new Version(latestDir.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogs("Error in GetLatestSSMVersion - " + ex.Message);
            }
            WriteLogs(string.Format("Getting latest version from ProgramData ended. Latest version - {0}", latestSubServiceVersion.ToString()));
            return latestSubServiceVersion;
        }

        private bool CheckIfSSMUpgraded()
        {
            bool isUpdated = false;
            try
            {
                WriteLogs("Checking if SSM is upgraded or not ");
                // Once an upgrade-triggered install has succeeded in this process, the check is
                // skipped and false is returned.
                if (IsSSMUpgraded == false)
                {
                    Version ssmVersionFromProgramFiles = GetSSMVersionFromProgramFiles();
                    if (Directory.Exists(_hostFolder) && new DirectoryInfo(_hostFolder).GetDirectories() != null)
                    {
                        Version ssmVersionAfterUpgradeFromProgramData = GetLatestSSMVersion();
                        isUpdated = ssmVersionAfterUpgradeFromProgramData.CompareTo(ssmVersionFromProgramFiles) == 1;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogs("Error in CheckIfSSMUpgraded " + ex.Message + " ");
            }
            WriteLogs(string.Format("SSM upgrade flag -{0} ", isUpdated));
            return isUpdated;
        }

        public void UpgradeDexOnSSMUpgrade()
        {
            try
            {
                WriteLogs("Upgrading Dex on SSM Upgrade started.");
                if (CheckIfSSMUpgraded())
                {
                    InstallOrUpdateDex();
                    // Set only after InstallOrUpdateDex returns without throwing. An exception
                    // resets it to false, so a later call retries.
                    IsSSMUpgraded = true;
                }
            }
            catch (Exception ex)
            {
                IsSSMUpgraded = false;
                WriteLogs("Error in UpgradeDexOnSSMUpgrade " + ex.Message);
            }
            WriteLogs(string.Format("Upgrading Dex on SSM Upgrade ended. Upgrade Flag = {0}", IsSSMUpgraded));
        }

        private void WriteLogs(string log)
        {
            try
            {
                // Uses the Logs folder under the data store when it exists and otherwise a file at
                // the root of C:. Any failure while writing is swallowed, so logging can never
                // break the caller.
                string logfilePath = Directory.Exists(dataStoreLocation + "\\Logs") ? dataStoreLocation + "\\Logs\\SSM-Dex-UpgradeLogs.txt" : "C:\\SSM-Dex-UpgradeLogs.txt";
                if (File.Exists(logfilePath))
                {
                    File.AppendAllText(logfilePath, DateTime.Now.ToString() + " -> " + log + "\n");
                }
                else
                {
                    File.WriteAllText(logfilePath, DateTime.Now.ToString() + " -> " + log + "\n");
                }
            }
            catch(Exception)
            {

            }
        }

        public bool CheckHostedServer()
        {
            var isHosted = false;
            try
            {
                WriteLogs("Checking if server is internally hosted");
                // If the setting is missing, Split is called on null, and the exception is caught
                // and logged with false returned. Empty entries between commas are dropped.
                var hostedServerNames = ConfigurationManager.AppSettings["HostedServerNames"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (hostedServerNames.Length > 0)
                {
                    WriteLogs("Server name is "+Environment.MachineName);
                    // The machine name is upper-cased but the configured prefixes are not, and
                    // StartsWith compares case-sensitively. A prefix therefore matches only if it
                    // is written in upper case.
                    isHosted = hostedServerNames.Any(Environment.MachineName.ToUpper().StartsWith);
                    WriteLogs(string.Format("Is internally hosted -  {0}", isHosted));
                }
            }
            catch (Exception ex)
            {
                WriteLogs("Error in checking server is internally hosted - " + ex.Message);
            }
            return isHosted;
        }
    }
}
