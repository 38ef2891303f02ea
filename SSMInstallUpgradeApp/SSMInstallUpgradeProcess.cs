using Ionic.Zip;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Deployment.Application;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SSMInstallUpgradeApp
{
    /// <summary>
    /// Installs SIMS Services Manager by running the bundled setup.exe, or upgrades it by unzipping
    /// a new host package into the data store and restarting its Windows service, rolling back when
    /// that fails. The form is kept so it can be hidden and closed around setup.
    /// </summary>
    internal class SSMInstallUpgradeProcess
    {
        #region Global Variables

        private Form mainForm;
        private const string NTUserName = "NT AUTHORITY\\NETWORK SERVICE";
        /// <summary>
        /// Built from the entry assembly's folder, so these paths do not depend on the working
        /// directory.
        /// </summary>
        private string SetupFilePathName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\SSM Setup Files\\setup.exe";
        private readonly string SSMServiceName = Convert.ToString(ConfigurationManager.AppSettings["ServiceName"]);
        private readonly string SSMProgramName = Convert.ToString(ConfigurationManager.AppSettings["ProgramName"]);
        private static string PublishPath = Convert.ToString(ConfigurationManager.AppSettings["PublishPath"]);
        private static string DataStoreLocation = Convert.ToString(ConfigurationManager.AppSettings["DataStoreLocation"]);
        /// <summary>
        /// The constructor appends the version folder. With LatestSSMVersion V this becomes
        /// DataStoreLocation\Packages\HostService\SimsServiceHost\V, the exact folder rollback
        /// deletes.
        /// </summary>
        private readonly string HighestVersionPackagePath = DataStoreLocation + "\\Packages\\HostService\\SimsServiceHost";
        private string versionFolderName = Convert.ToString(ConfigurationManager.AppSettings["LatestSSMVersion"]);
        private string UpgradePackagePathWithoutVersion = DataStoreLocation + "\\Packages\\HostService\\SimsServiceHost";
        private static string ServiceHostDllPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\SIMSServiceHost";
        /// <summary>
        /// The zip name is fixed and does not follow LatestSSMVersion, which only names the target
        /// folder.
        /// </summary>
        private string ServiceHostDllZip = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\SSM Setup Files\\SimsServiceHost.1.4.8.1.zip";
        /// <summary>
        /// Once WriteLogs switches this to the C:\ fallback, it never switches back for the rest of
        /// the process, even if the Logs folder appears later.
        /// </summary>
        private static string LogFileName = DataStoreLocation + "\\Logs\\SSMInstallerLogs.txt";


        /// <summary>
        /// Set by GetUsername. AppDataLocalFolderDeletion depends on that call having run first.
        /// </summary>
        string LocalAppDataTargetDirectory = "";

        public SSMInstallUpgradeProcess(Form form)
        {
            mainForm = form;
            HighestVersionPackagePath = this.HighestVersionPackagePath + "\\" + this.versionFolderName;
        }

        /// <summary>
        /// This function will return whether SIMS Services Manager is installed in client machine or not.
        /// </summary>
        /// <returns>returns boolean value</returns>
        public bool CheckSSMExists()
        {
            // Ordinal comparison, so the configured ServiceName must match the registered name's
            // case exactly.
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(this.SSMServiceName));
        }

        /// <summary>
        /// This function processes the upgrade of SSM package. If upgrade fails 
        /// Downgrade process is applied in order to rollback the SSM in original form.
        /// Process for downgrade is if RemoteConnection folder exists then upgrade package is removed
        /// else the folder which contains the package is removed and then SSM windows service is started.
        /// </summary>
        public bool ProcessUpgrade(BackgroundWorker worker, DoWorkEventArgs processEvent)
        {
            // True only when the service answered on the local URL after the restart.
            bool serviceStarted = false;
            try
            {
                // When the service is absent nothing is changed, Result stays unset and false is
                // returned.
                if (ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(this.SSMServiceName)))
                {
                    worker.ReportProgress(10, "Upgrade started......");

                    //Step 1 : Stop SSM service
                    StopSSMService(this.SSMServiceName);

                    //Step 2-3 : Copy files from one folder to another
                    //Step 3.1 :Copy new SSM package
                    WriteLogs("Copying files started");

                    bool isFileCopied = false;
                    // False means ZipFile.IsZipFile rejected the file. Nothing was extracted, and
                    // the stopped service is restarted only by the rollback below.
                    if (UnZipUpdatedVersion(ServiceHostDllZip, HighestVersionPackagePath))
                    {
                        worker.ReportProgress(10, "Files copied.....");
                        WriteLogs("Copying files completed");

                        isFileCopied = true;
                    }
                    else
                    {
                        ProcessDowngrade();
                        processEvent.Result = false;
                    }

                    if (isFileCopied)
                    {
                        //To ensure that the NT AUTHORITY\NETWORK SERVICE is added for the SSM service
                        WriteLogs("Adding NT User to Users group");
                        // Done before the service starts. A failure here is only logged and the
                        // upgrade continues.
                        AddNTUserToUsersGroup();
                        WriteLogs("Added NT User to Users group");

                        //Step 4 : Start SSM service
                        StartSSMService(this.SSMServiceName);

                        // Progress so far is 10 + 10 + 10 = 30 of 100.
                        worker.ReportProgress(10, "Finalizing upgrade.....");
                        WriteLogs("Checking URL for confirmation");
                        //Step 5 : Check http://localhost:50000 is working or not.
                        if (this.CheckURLIsWorking(worker))
                        {
                            serviceStarted = true;
                            WriteLogs("URL is working correctly");
                            WriteLogs($"SIMS Services Manager is upgraded to version {this.versionFolderName}");
                            processEvent.Result = true;
                        }
                        else
                        {
                            WriteLogs("Error in checking URL");
                            processEvent.Result = false;
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException unAuthEx)
            {
                // Access errors are rethrown without a rollback, and the form receives them as
                // e.Error.
                processEvent.Result = false;
                WriteLogs("Not run with admin access. Exception is - " + unAuthEx.Message);
                throw unAuthEx;
            }
            catch (Exception ex)
            {
                // Any other failure rolls back to the previous package and restarts the service
                // before rethrowing.
                processEvent.Result = false;

                //To ensure if there is any error then to downgrade to SSM to original version.
                ProcessDowngrade();

                WriteLogs("FunctionName=ProcessUpgrade, ERROR=" + ex.Message);
                throw;
            }
            return serviceStarted;
        }


        /// <summary>
        /// This function will process the SSM Downgrade to previous version.
        /// </summary>
        public bool ProcessDowngrade()
        {
            // Stops the service, removes the newly unpacked version and restarts the service. If
            // SimsServiceHost holds version folders, only the target version folder goes, and
            // HostService also goes once none remain. Otherwise the whole HostService folder is
            // deleted. Returns true or throws, never false.
            bool isDowngraded = false;
            try
            {
                WriteLogs("Downgrading process starting");
                StopSSMService(this.SSMServiceName);

                string packageLocation = DataStoreLocation + "\\Packages\\HostService";

                if (Directory.Exists(this.UpgradePackagePathWithoutVersion) && Directory.GetDirectories(this.UpgradePackagePathWithoutVersion).Count() > 0)
                {
                    //Get Last version and delete the upgraded package
                    if (Directory.Exists(this.HighestVersionPackagePath))
                    {
                        WriteLogs("Deleting updgrade directory " + this.HighestVersionPackagePath);
                        Directory.Delete((this.HighestVersionPackagePath), true);

                        //To ensure that at minimum there is always one version exist in Packages\Hostservice\SimsServiceHost
                        if (Directory.GetDirectories(this.UpgradePackagePathWithoutVersion).Count() == 0)
                        {
                            // packageLocation is two levels above the deleted folder, so an
                            // emptied SimsServiceHost goes with it.
                            Directory.Delete(packageLocation, true);
                        }
                        WriteLogs("Deleted updgrade directory " + this.HighestVersionPackagePath);
                    }
                }
                else
                {
                    //Delete the whole packages folder and restart SSM service
                    if (Directory.Exists(packageLocation))
                    {
                        WriteLogs("Deleting updgrade directory " + packageLocation);
                        Directory.Delete(packageLocation, true);
                        WriteLogs("Deleted updgrade directory " + packageLocation);
                    }
                }

                // Runs on both branches. StartSSMService swallows its own errors, so a failed
                // start still lets this return true.
                StartSSMService(this.SSMServiceName);
                isDowngraded = true;
                WriteLogs("Downgrading process completed");
            }
            catch (UnauthorizedAccessException unAuthEx)
            {
                WriteLogs("Not run with admin access. Exception is - " + unAuthEx.Message);
                throw unAuthEx;
            }
            catch (Exception ex)
            {
                WriteLogs("FunctionName=ProcessDowngrade, ERROR=" + ex.Message);
                throw;
            }
            return isDowngraded;
        }


        /// <summary>
        /// This function is used to copy the files and folder from the source path location to destination.
        /// </summary>
        /// <param name="fromPath">Source path</param>
        /// <param name="toPath">Destination path</param>
        /// <returns>returns boolean</returns>
        private bool CopyUpdatedVersionFiles(string fromPath, string toPath)
        {
            // Mirrors the tree under fromPath into toPath, overwriting same-named files. Paths are
            // mapped with string Replace, so fromPath must occur in each path only as its prefix.
            // On failure it rolls back and rethrows.
            bool isCopied = false;
            try
            {
                WriteLogs("Copying files and folder started");
                //Create all of the directories
                foreach (string dirPath in Directory.GetDirectories(fromPath, "*", SearchOption.AllDirectories))
                {
                    Directory.CreateDirectory(dirPath.Replace(fromPath, toPath));
                }

                //Copy all the files & Replaces any files with the same name
                foreach (string newPath in Directory.GetFiles(fromPath, "*.*", SearchOption.AllDirectories))
                {
                    System.IO.File.Copy(newPath, newPath.Replace(fromPath, toPath), true);
                }

                isCopied = true;
                WriteLogs("Copying files and folder completed");
            }
            catch (Exception ex)
            {
                ProcessDowngrade();
                WriteLogs("FunctionName=CopyUpdatedVersionFiles, ERROR=" + ex.Message);
                throw;
            }

            return isCopied;
        }

        /// <summary>
        /// Extracts the zip at fromPath into toPath, overwriting existing files. Returns false
        /// without throwing when the file is not a zip. Any exception triggers a rollback here and
        /// is rethrown.
        /// </summary>
        private bool UnZipUpdatedVersion(string fromPath, string toPath)
        {
            bool isCopied = false;
            try
            {
                WriteLogs("Copying files and folder started");

                if (ZipFile.IsZipFile(fromPath))
                {
                    WriteLogs("Unzipping file started");
                    using (ZipFile zip = ZipFile.Read(fromPath))
                    {
                        zip.ExtractAll(toPath, ExtractExistingFileAction.OverwriteSilently);
                        isCopied = true;
                    }
                    WriteLogs("Unzipping files completed");
                }

                WriteLogs("Copying files and folder completed");
            }
            catch (Exception ex)
            {
                ProcessDowngrade();
                WriteLogs("FunctionName=CopyUpdatedVersionFiles, ERROR=" + ex.Message);
                throw;
            }

            return isCopied;
        }

        /// <summary>
        /// This function will run the SSM Setup file to install the package to client machine.
        /// It refers to the \SSM Setup Files\setup.exe file path.
        /// </summary>
        public void ProcessInstall()
        {
            // Setup runs elevated and is waited for. Then the service is started, the desktop
            // shortcut made, this installer's ClickOnce entry removed, the form closed and the
            // Apps\2.0 cache cleared. Any exception is logged and rethrown to the form.
            try
            {
                if (File.Exists(this.SetupFilePathName))
                {
                    Process exeProcess = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo();

                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.FileName = this.SetupFilePathName;
                    // The runas verb asks for elevation through the shell, which needs
                    // UseShellExecute, the .NET Framework default.
                    startInfo.Verb = "runas";
                    exeProcess.StartInfo = startInfo;
                    exeProcess.Start();
                    mainForm.Hide();
                    // This runs on the UI thread, so the hidden form processes no messages until
                    // setup exits.
                    exeProcess.WaitForExit();

                    //Start SSM Service 
                    StartSSMService(this.SSMServiceName);
                    CreateShortcut();

                    //Uninstall SIMS Servcies Manager Installer
                    UninstallSSMInstaller("SIMS Services Manager Installer");

                    // Code after Close still runs in this handler, and the message loop ends once
                    // it returns.
                    mainForm.Close();

                    //To delete the Apps\2.0 folder from AppLocalData
                    AppDataLocalFolderDeletion();
                }
                else
                {
                    WriteLogs("FunctionName=ProcessInstall, ERROR=SSM Setup file does not exists. File path is " + this.SetupFilePathName);
                    throw new Exception("SSM Setup file does not exists.");
                }
            }
            catch (Exception ex)
            {
                WriteLogs("FunctionName=ProcessInstall, ERROR=" + ex.Message);
                throw ex;
            }
        }


        /// <summary>
        /// This function will stop the SSM windows service
        /// </summary>
        /// <param name="serviceName">it will take the service name</param>
        private void StopSSMService(string serviceName)
        {
            // Only a Running service is stopped, and other states are left as they are. Errors are
            // logged, never thrown, so callers carry on regardless.
            try
            {
                if (ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(serviceName)))
                {
                    WriteLogs("Stopping Service - " + serviceName);
                    using (ServiceController sc = new ServiceController(serviceName))
                    {
                        if (sc.DisplayName != null)
                        {
                            if (sc.Status == ServiceControllerStatus.Running)
                            {
                                sc.Stop();
                                // No timeout is given, so this blocks until the service reaches
                                // Stopped.
                                sc.WaitForStatus(ServiceControllerStatus.Stopped);
                                Task.Delay(2000).Wait();
                                WriteLogs("Stopped Service - " + serviceName);
                            }
                        }
                    }
                }
                else
                {
                    WriteLogs("FunctionName=StopSSMService, Service does not exists - " + serviceName);
                }
            }
            catch (Exception ex)
            {
                WriteLogs(String.Format("FunctionName=StopSSMService, ERROR ={0}", ex.Message));
            }
        }


        /// <summary>
        /// This function will write logs to SSMInstallerLogs.txt file in the Logs folder of the data store location,
        /// or to C:\SSMInstallerLogs.txt when that folder does not exist
        /// </summary>
        /// <param name="log">Message which passed to be logged</param>
        private void WriteLogs(string log)
        {
            LogFileName = !Directory.Exists(DataStoreLocation + "\\Logs") ? "C:\\SSMInstallerLogs.txt" : LogFileName;

            if (File.Exists(LogFileName))
                File.AppendAllText(LogFileName, DateTime.Now.ToString() + " -> " + log + "\n");
            else
                File.WriteAllText(LogFileName, DateTime.Now.ToString() + " -> " + log + "\n");
        }


        /// <summary>
        /// This function will start the SSM windows service
        /// </summary>
        /// <param name="serviceName">it will take the service name</param>

        private void StartSSMService(string serviceName)
        {
            // Only a Stopped service is started, and WaitForStatus blocks without a timeout.
            // Errors are logged and swallowed, so a failed start never reaches the caller.
            try
            {
                if (ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(serviceName)))
                {
                    WriteLogs("Starting Service - " + serviceName);
                    using (ServiceController sc = new ServiceController(serviceName))
                    {
                        if (sc.DisplayName != null)
                        {
                            if (sc.Status == ServiceControllerStatus.Stopped)
                            {
                                sc.Start();
                                sc.WaitForStatus(ServiceControllerStatus.Running);
                                Task.Delay(2000).Wait();
                                WriteLogs("Started Service - " + serviceName);
                            }
                        }
                    }
                }
                else
                {
                    WriteLogs("FunctionName=StartSSMService, Service does not exists - " + serviceName);
                }
            }
            catch (Exception ex)
            {
                WriteLogs(String.Format("FunctionName=StartSSMService, ERROR ={0}", ex.Message));
            }
        }


        /// <summary>
        /// This function will uninstall the installed package. function is called on only successful 
        /// </summary>
        /// <param name="applicationName">takes the SIMS Services Manager Installer application name</param>
        public bool UninstallSSMInstaller(string applicationName)
        {
            // Removes this installer's ClickOnce registration. It kills processes of that name,
            // finds the uninstall string under HKCU, rebuilds the deployment identity and calls
            // the framework's internal subscription store by reflection. Returns false when the
            // registry entry or an identity part is missing. On an exception the whole process
            // exits with code 1, so callers never get false from that path.
            try
            {
                WriteLogs("Uninstalling " + applicationName + " started.");

                //close the running application
                Process[] processList = Process.GetProcessesByName(applicationName);
                int i = 0;

                for (; i < processList.Length; i++)
                {
                    WriteLogs($"Killing process for '{applicationName}'");
                    processList[i].Kill();
                }

                string uninstallString = Conversions.ToString(GetUninstallCommand(applicationName));
                string newName = "";

                if (Information.IsNothing(uninstallString))
                {
                    WriteLogs("Application '" + applicationName + "' not found in registry");
                    return false;
                }
                else
                {
                    // The identity name keeps whichever suffix the uninstall string uses,
                    // .application or .app.
                    newName = uninstallString.Contains(applicationName + ".application") ? applicationName + ".application" : applicationName + ".app";
                }

                var info = (string[])ExtractInfo(uninstallString);

                WriteLogs("PublicKeyToken: " + info[0] + ", Culture: " + info[1] + ", processorArchitecture: " + info[2]);
                WriteLogs("Uninstall string: " + uninstallString);

                // Non-short-circuit Or, so all three are checked. A missing token, culture or
                // architecture aborts.
                if (Information.IsNothing(info[0]) | Information.IsNothing(info[1]) | Information.IsNothing(info[2]))
                {
                    WriteLogs("Some data is missing from uninstall string ");
                    return false;
                }

                string uninstall;
                // A dfshim ShArpMaintain command already ends in the identity, so removing the
                // prefix leaves "Name.application, Culture=..., PublicKeyToken=...,
                // processorArchitecture=...".
                if (uninstallString.Contains("rundll32.exe dfshim.dll,ShArpMaintain "))
                {
                    uninstall = uninstallString.Replace("rundll32.exe dfshim.dll,ShArpMaintain ", "");

                }
                else
                {
                    uninstall = newName + ", Culture=" + info[1] + ", PublicKeyToken=" + info[0] + ", processorArchitecture=" + info[2];
                }

                WriteLogs("Final uninstall command is - " + uninstall);

                //Create all the object respectively
                var DepServCom = new DeploymentServiceCom();
                // Non-public framework members. If GetSubscriptionState or UninstallSubscription
                // is not found, the null result throws and the handler below ends the process.
                var GetState = typeof(DeploymentServiceCom).GetMethod("GetSubscriptionState", BindingFlags.Instance | BindingFlags.NonPublic);

                object SubState = RuntimeHelpers.GetObjectValue(GetState.Invoke(DepServCom, new object[] { uninstall }));

                var SubStore = RuntimeHelpers.GetObjectValue(SubState.GetType().GetProperty("SubscriptionStore").GetValue(RuntimeHelpers.GetObjectValue(SubState)));

                var Uninstall = SubStore.GetType().GetMethod("UninstallSubscription");

                Uninstall.Invoke(RuntimeHelpers.GetObjectValue(SubStore), new object[] { SubState });

                WriteLogs("Successfully uninstalled - " + applicationName);

                return true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);

                WriteLogs(string.Format("Error uninstalling:{0} --  {1}{2}{3}---------{4}{5}{6}---------{7}",
                applicationName, ex.InnerException, Environment.NewLine, Environment.NewLine, ex.Message, Environment.NewLine, Environment.NewLine, ex.StackTrace));
                Environment.Exit(1);

                ProjectData.ClearProjectError();
                return false;
            }
        }

        /// <summary>
        /// This method will delete the files and folder which are stored in App2.0 folder  from 
        /// AppLocalData under SIMS Services Manager PayLoadData folder
        /// </summary>
        public void AppDataLocalFolderDeletion()
        {
            // Deletes every subfolder of LocalAppDataTargetDirectory and keeps files directly in
            // it. A folder that cannot be deleted is logged and skipped.
            try
            {
                // Check if the directory exists
                if (Directory.Exists(LocalAppDataTargetDirectory))
                {
                    // Get all directories
                    var directories = Directory.GetDirectories(LocalAppDataTargetDirectory);

                    // Delete the directories one by one
                    foreach (var directory in directories)
                    {
                        try
                        {
                            Directory.Delete(directory, true);
                            WriteLogs("Files deleted successfully: " + directory);
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);

                            // Log error or handle specific exceptions, e.g., access issues
                            WriteLogs("Access issue: " + ex.Message);
                        }
                    }
                }
                else
                {
                    WriteLogs("Directory not found: " + LocalAppDataTargetDirectory);
                }
            }
            catch (Exception ex)
            {
                // Handle exceptions such as access denied, directory not found, etc.
                WriteLogs($"An error occurred: {ex}");
            }
        }

        /// <summary>
        /// This function will extract the info from uninstall string. 
        /// Sample Uninstall string - rundll32.exe dfshim.dll,ShArpMaintain SIMS Services Manager Installer.application, Culture=en-gb, PublicKeyToken=e4338b029566c760, processorArchitecture=MSIL
        /// </summary>
        /// <param name="uninstallString">takes uninstall string value and extracts PublicKeyToken, Culture, processorArchitecture value</param>
        private object ExtractInfo(string uninstallString)
        {
            // Returns a string[3] as object: [0] PublicKeyToken, [1] Culture, [2]
            // processorArchitecture, each matched case-insensitively. A key not found leaves its
            // entry null. Culture allows hyphens, so en-gb matches whole.
            WriteLogs("Getting ExtractInfo started");
            string[] strInfo = new string[3];
            var group = Regex.Match(uninstallString, @"PublicKeyToken=(\w+)", RegexOptions.IgnoreCase).Groups;
            if (group[1].Success)
                strInfo[0] = group[1].Value;

            group = Regex.Match(uninstallString, @"Culture=([\w-]+)", RegexOptions.IgnoreCase).Groups;
            if (group[1].Success)
                strInfo[1] = group[1].Value;

            group = Regex.Match(uninstallString, @"ProcessorArchitecture=(\w+)", RegexOptions.IgnoreCase).Groups;
            if (group[1].Success)
                strInfo[2] = group[1].Value;
            WriteLogs("Getting ExtractInfo completed");

            return strInfo;
        }

        /// <summary>
        /// This function will get the Application uninstall key value from registry of CurrentUser
        /// </summary>
        /// <param name="applicationName">Application name </param>
        private object GetUninstallCommand(string applicationName)
        {
            WriteLogs("Getting Registry values from registry started");
            // Only the current user's Uninstall key is searched. The first subkey whose
            // DisplayName contains applicationName (case-sensitive) wins, and its UninstallString
            // value is returned, which may itself be null.
            using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (uninstall == null)
                {
                    WriteLogs("Registry sub key not found");
                    return null;
                }

                foreach (string skName in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey sk = uninstall.OpenSubKey(skName))
                    {
                        if (sk != null)
                        {
                            foreach (string valueName in sk.GetValueNames().Where(x => x.Equals("DisplayName")))
                            {
                                if (sk.GetValue(valueName).ToString().Contains(applicationName))
                                {
                                    WriteLogs("Getting Registry values from registry successfully completed");
                                    return sk.GetValue("UninstallString");
                                }
                            }
                        }
                    }
                }
            }

            WriteLogs("Registry key for display name not found hence returning null");
            return null;
        }


        /// <summary>
        /// This function will set the local application data Apps\2.0 folder
        /// as the directory to be cleaned up after installation.
        /// </summary>
        public void GetUsername()
        {
            try
            {
                // Resolves to %LOCALAPPDATA%\Apps\2.0 of the user running this process. An error
                // is logged and leaves the field unchanged.
                LocalAppDataTargetDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
                WriteLogs("LocalAppDataTargetDirectory - " + LocalAppDataTargetDirectory);
             }
            catch (Exception ex)
            {
                WriteLogs($"An error occurred while getting LoggedIn username: {ex}");
            }
        }

        /// <summary>
        /// Clears attributes on every file below dir, depth first, so a recursive Directory.Delete
        /// does not fail on read-only files. Folder attributes stay as they are.
        /// </summary>
        private static void SetAttributesToNormal(DirectoryInfo dir)
        {
            foreach (var subDir in dir.GetDirectories())
            {
                SetAttributesToNormal(subDir);
            }

            foreach (var file in dir.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
            }
        }


        /// <summary>
        /// This function will check whether http://localhost:50000 URL is working or not.
        /// If it gets respond without any error then it will return True else False.
        /// </summary>
        public bool CheckURLIsWorking(BackgroundWorker worker)
        {
            // Waits 5 s, then tries up to 3 GETs, pausing 20 s after each failed try. The worst
            // case is about 5 + 3 × 20 = 65 s plus request time. True only on a success status
            // code.
            bool isOK = false;

            try
            {
                string url = "http://localhost:50000/";

                WriteLogs("URL to check is - " + url);

                int retryCount = 3;

                //waiting to ensure service is started correctly.
                Task.Delay(5000).Wait();

                for (int i = 0; i < retryCount; i++)
                {
                    try
                    {
                        // One hour per request, so a hung request can hold the loop that long.
                        var timeoutPeriod = new TimeSpan(1, 0, 0);
                        using (var httpClient = new HttpClient() { Timeout = timeoutPeriod, DefaultRequestHeaders = { ConnectionClose = true } })
                        using (var response = httpClient.GetAsync(url).Result)
                        {
                            var content = response.Content.ReadAsStringAsync().Result;
                            isOK = response.IsSuccessStatusCode;
                            if (isOK)
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Each failed try adds 40 to the form's bar, which caps it at 100.
                        worker.ReportProgress(40, "Still finalizing upgrade...");
                        WriteLogs($"FunctionName=CheckURLIsWorking, Retry {i} - ERROR ={ex.InnerException.Message}");
                    }
                    // Also runs after the last failed try. A success breaks out before it.
                    Task.Delay(20000).Wait();
                }
            }
            catch (Exception ex)
            {
                WriteLogs($"FunctionName=CheckURLIsWorking, ERROR ={ex.InnerException.Message}");
                throw;
            }

            return isOK;
        }


        /// <summary>
        /// This function will add NT AUTHORITY\NETWORK SERVICE to Windows services
        /// by adding it to the Users group (not Administrators, which would make every NETWORK SERVICE process an administrator).
        /// </summary>
        private void AddNTUserToUsersGroup()
        {
            // Makes NETWORK SERVICE, found by SID, a member of the local Users group. Nothing
            // changes when it is already a member. Any failure, including a lookup that finds
            // nothing, is only logged.
            try
            {
                WriteLogs("Adding NT AUTHORITY\\NETWORK SERVICE to Users group started");
                // Get the SID for "NT AUTHORITY\NETWORK SERVICE"
                IdentityReference identity = new NTAccount(NTUserName).Translate(typeof(SecurityIdentifier));

                // Open the local computer's user group collection
                using (var context = new PrincipalContext(ContextType.Machine))
                {
                    // Find the user and group
                    GroupPrincipal user = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, identity.Value);
                    GroupPrincipal group = GroupPrincipal.FindByIdentity(context, "Users");

                    // Check if the user is already a member of the group
                    if (!group.Members.Any(m => m.Equals(user)))
                    {
                        // Add the user to the group
                        group.Members.Add(user);
                        group.Save();
                    }
                }

                WriteLogs("Adding NT NT AUTHORITY\\NETWORK SERVICE to Users group ended");
            }
            catch (Exception ex)
            {
                WriteLogs("Error in adding NT AUTHORITY\\NETWORK SERVICE user to Users group - " + ex.Message);
            }
        }

        /// <summary>
        /// This function will create a URL shortcut named SIMS Services Manager
        /// on the Desktop from where SSM will be launched.
        /// </summary>
        private void CreateShortcut()
        {
            // Writes "SIMS Services Manager.url" to the current user's desktop, pointing at the
            // local service URL and replacing any existing file. Errors are only logged.
            try
            {
                WriteLogs("Creating URL file for desktop shortcut");
                string textForLink = "SIMS Services Manager";
                string link = "http://localhost:50000/";

                // Create the URL object
                using (StreamWriter writer = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\" + $"{textForLink}.url"))
                {
                    writer.WriteLine("[InternetShortcut]");
                    writer.WriteLine("URL=" + link);
                    writer.WriteLine("IconIndex=0");
                    writer.WriteLine("IconFile=" + CopyIconFile());
                    writer.Flush();
                }
                WriteLogs("Created URL file for desktop shortcut successfully");
            }
            catch (Exception ex)
            {
                WriteLogs("Error in creating shortcut URL - " + ex.Message);
            }
        }


        /// <summary>
        /// Copies SSM.ico from the application folder to ProgramData, never overwriting an existing
        /// copy. Returns the ProgramData path even when no copy was made, or the application-folder
        /// path after an exception.
        /// </summary>
        private string CopyIconFile()
        {
            string destIcoFilePath = string.Empty;
            try
            {
                WriteLogs("Copying icon file to correct destination started");
                string icoFileName = Directory.GetFiles(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "SSM.ico").FirstOrDefault();
                destIcoFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + "SSM.ico";
                if (!string.IsNullOrEmpty(icoFileName) && !File.Exists(destIcoFilePath))
                {
                    File.Copy(icoFileName, destIcoFilePath);
                }
                WriteLogs("Copying icon file to correct destination ended");
            }
            catch (Exception ex)
            {
                destIcoFilePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + "SSM.ico";
                WriteLogs("Error in copying icon file - " + ex.Message);
            }
            return destIcoFilePath;
        }

        #endregion
    }
}
