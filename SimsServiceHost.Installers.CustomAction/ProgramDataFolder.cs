/*
 * Preserves and restores the data store across an install. Before copies the current Settings.xml,
 * the Packages\Services tree and the top-level *.Configuration.json files into the temp folder,
 * and records the install and data store paths in InstallDir.txt. After copies them back into the
 * chosen data store and removes every temp backup. The temp paths are fields shared by both calls,
 * so Before has to run first, and SetInstallDir and SettingsService.SetDataStoreConfigSetting only
 * find InstallDir.txt until After deletes it. The remaining members delete the data store or
 * self-update folders, logging failures instead of throwing them.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using SimsServiceHost.Installers.CustomAction.HostSettings;

namespace SimsServiceHost.Installers.CustomAction 
{
    public class ProgramDataFolder
    {
        /// <summary>
        /// A two-line file: line one is the install folder and line two is the data store. The same
        /// path is rebuilt separately in SetInstallDir and SettingsService.
        /// </summary>
        private readonly string _installDirBackupFile = Path.Combine(Path.GetTempPath(), "InstallDir.txt");
        private readonly string _settingsBackUpPath = Path.Combine(Path.GetTempPath(), Constants.SettingsXml);
        private readonly string _servicesBackup = Path.Combine(Path.GetTempPath(), "Services");
        private readonly string _packageConfigurations = Path.Combine(Path.GetTempPath(), "PackageConfigurations");

        public void Delete(string dataStore)
        {
            Logger.Write($@"Deleting datastore folder");
            // A null or empty argument falls back to the default data store under common
            // application data.
            DeleteFolder(string.IsNullOrEmpty(dataStore) ? Constants.DefaultDataStore : dataStore);
        }

        public void Before()
        {
            var installedTo = Constants.InstallLocation;
            // With no InstalledTo registry value, nothing is backed up and InstallDir.txt is not
            // written.
            if (string.IsNullOrEmpty(installedTo))
                return;

            var dataStore = SettingsService.ReadDataStoreConfigSetting(installedTo);
            dataStore = string.IsNullOrEmpty(dataStore) ? Constants.DefaultDataStore : dataStore;

            const bool append = false;
            using (var file = new StreamWriter(_installDirBackupFile, append))
            {
                file.WriteLine(installedTo);
                file.WriteLine(dataStore);
            }

            var packageServices = Path.Combine(dataStore, Constants.PackagesService);

            if (Directory.Exists(packageServices))
                CopyFolderContents(packageServices,_servicesBackup);

            // Only files matching *.Configuration.json in the data store root are copied. Because
            // the pattern is not '*', CopyFolderContents does not recurse.
            if (Directory.GetFiles(dataStore, Constants.ConfigurationFileExtension).Any())
                CopyFolderContents(dataStore, _packageConfigurations, Constants.ConfigurationFileExtension);

            var settingsFile = Path.Combine(dataStore, Constants.SettingsXml);
            if (File.Exists(settingsFile))
                File.Copy(settingsFile, _settingsBackUpPath, true);
        }

        public void After(string dataStore)
        {
            dataStore = string.IsNullOrEmpty(dataStore) ? Constants.DefaultDataStore : dataStore;

            // Restores overwrite files already in the target data store, so the backed-up copies
            // replace any existing files.
            if (File.Exists(_settingsBackUpPath))
                File.Copy(_settingsBackUpPath, Path.Combine(dataStore, Constants.SettingsXml),true);

            if (Directory.Exists(_servicesBackup))
                CopyFolderContents(_servicesBackup, Path.Combine(dataStore, Constants.PackagesService));

            if (Directory.Exists(_packageConfigurations))
                CopyFolderContents(_packageConfigurations, dataStore);

            // Cleanup runs only after all three restores. A failed copy throws before this point,
            // leaving the backups in temp.
            if (File.Exists(_settingsBackUpPath))
                File.Delete(_settingsBackUpPath);

            if (File.Exists(_installDirBackupFile))
                File.Delete(_installDirBackupFile);

            if (Directory.Exists(_servicesBackup))
                DeleteDirectory(_servicesBackup);

            if (Directory.Exists(_packageConfigurations))
                DeleteDirectory(_packageConfigurations);
        }

        /// <summary>
        /// Resolution order: the registry InstalledTo value, then the first line of the temp
        /// InstallDir.txt written by Before, then Program Files\SIMS\SIMS Services Manager.
        /// </summary>
        public static string SetInstallDir()
        {
            var installDir = Constants.InstallLocation;
            if (!String.IsNullOrEmpty(installDir))
            {
                Logger.Write($"SetInstallDir : {installDir}");
                return installDir;
            }

            var dirFile = Path.Combine(Path.GetTempPath(), "InstallDir.txt");
            string installDirValue;
            if (File.Exists(dirFile))
            {
                using (var streamReader = new StreamReader(dirFile))
                {
                    installDirValue = streamReader.ReadLine();

                    Logger.Write($"SetInstallDir : {installDirValue}");
                    return installDirValue;
                }
            }

            installDirValue = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\SIMS\\SIMS Services Manager";
            Logger.Write($"SetInstallDir : {installDirValue}");
            return installDirValue;

        }

        public void DeleteSelfUpdateFolder(string dataStore)
        {
            Logger.Write($@"Deleting self update folder");
            try
            {
                var path = Path.Combine(Constants.InstallLocation, "SimsServiceHost.Service.exe");
                if(File.Exists(path) == false)
                    throw new Exception($"Failed to find {path}");

                var config = ConfigurationManager.OpenExeConfiguration(path);
                var appSettingSection = config.GetSection("appSettings") as AppSettingsSection;
                if (appSettingSection == null)
                    throw new Exception($"Failed to app setting {path}");

                var datastoreFolder = appSettingSection.Settings["dataStoreLocation"].Value;
                if (string.IsNullOrEmpty(datastoreFolder) == false)
                    DeleteFolder(Path.Combine(datastoreFolder, Constants.PackagesHostservice.TrimStart('\\')));
            }
            catch (Exception e)
            {
                Logger.Write($"Deleting modified datastore self update folder Failed", e);
            }

            // Runs whether or not the configured folder was found, so removing the default
            // self-update folder is always attempted; DeleteFolder logs any failure.
            DeleteFolder(Constants.SelfUpdatePath);
        }

        /// <summary>
        /// Catches and logs any exception, so a failed deletion never stops the caller.
        /// </summary>
        internal void DeleteFolder(string dir)
        {
            try
            {
                Logger.Write($@"Deleting folder {dir}");
                if (Directory.Exists(dir))
                    DeleteDirectory(dir);
            }
            catch (Exception ex)
            {
                Logger.Write($@"Deleting folder {dir} Failed", ex);
            }
        }

        /// <summary>
        /// Depth-first delete. Files are set to Normal first so read-only files can be removed,
        /// subfolders are emptied recursively, and then the now-empty folder is deleted.
        /// </summary>
        public static void DeleteDirectory(string dir)
        {
            var files = Directory.GetFiles(dir);
            var directories = Directory.GetDirectories(dir);

            foreach (var file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (var d in directories)
                DeleteDirectory(d);

            // Directory.Delete can throw IOException while handles are still open, so it is
            // retried up to ten times, 50 ms apart (about half a second in total). A vanished
            // folder ends the loop, and after the tenth failure the method returns without
            // throwing.
            for (var i = 1; i <= 10; i++)
            {
                try
                {
                    Directory.Delete(dir,false);
                    break;
                }
                catch (DirectoryNotFoundException)
                {
                   break;
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Copies files matching pattern into destinationPath, creating the folder if needed and
        /// overwriting existing files; only the default '*' pattern also recurses into subfolders.
        /// A missing source does nothing and returns true, and any exception is logged and
        /// rethrown.
        /// </summary>
        private static bool CopyFolderContents(string sourcePath, string destinationPath, string pattern = "*")
        {
            // Trailing backslashes are added so subfolder paths can be built by plain
            // concatenation, for example "C:\Dest\" + "Sub".
            sourcePath = sourcePath.EndsWith(@"\") ? sourcePath : sourcePath + @"\";
            destinationPath = destinationPath.EndsWith(@"\") ? destinationPath : destinationPath + @"\";

            try
            {
                if (Directory.Exists(sourcePath))
                {
                    if (!Directory.Exists(destinationPath))
                    {
                        Directory.CreateDirectory(destinationPath);
                    }

                    //Get files
                    foreach (string fileName in Directory.GetFiles(sourcePath, pattern))
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        fileInfo.CopyTo(string.Format(@"{0}\{1}", destinationPath, fileInfo.Name), true);
                    }

                    if (pattern == "*")
                    {
                        //Get Subdirectories
                        foreach (string sourceSubDirectory in Directory.GetDirectories(sourcePath))
                        {
                            DirectoryInfo subDirInfo = new DirectoryInfo(sourceSubDirectory);

                            if (CopyFolderContents(sourceSubDirectory, destinationPath + subDirInfo.Name) == false)
                                return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Write($"Copying {sourcePath} to {destinationPath} Failed", ex);
                throw;
            }
        }
    }
}
