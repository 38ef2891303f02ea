/*
 * WCF contract through which the host's sub-services are listed, started, stopped, installed and
 * restarted. It also reads and saves the proxy, auto-install, database update and restart-flag
 * settings, and it exposes log browsing, status counters and the settings file status.
 */
using System.Collections.Generic;
using System.ServiceModel;
using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;

namespace SimsServiceHost.Common.Services
{
    [ServiceContract]
    public interface ISubServiceManager
    {
        [OperationContract]
        IEnumerable<SubService> GetServices();

        [OperationContract]
        IEnumerable<AvailablePackagesWithSchoolSimsVersionCheck> CheckForPackages();

        /// <summary>
        /// Stop and Start return the sub-service together with any errors, so callers must inspect
        /// the result.
        /// </summary>
        [OperationContract]
        SubserviceWithErrors Stop(string fqn);

        [OperationContract]
        SubserviceWithErrors Start(string fqn);

        /// <summary>
        /// In WCF, void operations without IsOneWay are still request-reply, so the caller waits
        /// and receives any fault.
        /// </summary>
        [OperationContract]
        void Install(string fqns);

        [OperationContract]
        ProxySettings ProxySettings();

        /// <summary>
        /// Save operations report problems through the returned ValidationResult.
        /// </summary>
        [OperationContract]
        ValidationResult SaveProxySettings(ProxySettings proxySettings);

        [OperationContract]
        PackageAutoInstallAndUpdateSettings PackageAutoInstallAndUpdateSettings();

        [OperationContract]
        ValidationResult SavePackageAutoInstallAndUpdateSettings(PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings);

        [OperationContract]
        string PackageServerBaseAddress();

        [OperationContract]
        ValidationResult Reset();

        [OperationContract]
        ValidationResult ApplyAllChanges();

        [OperationContract]
        IEnumerable<SchoolWithSimsVersionCheck> GetPackageCompatibilityOfSchoolSimsVersion(string fullyQualifiedName, string version, string minimumSimsVersion, string maximumSimsVersion);

        [OperationContract]
        int NumberOfAutoUpdates();

        [OperationContract]
        int NumberOfAutoUpdateErrors();

        /// <summary>
        /// Returns one of the SettingsFileStatus values: NoErrors, a missing file, a write error or
        /// a schema validation failure.
        /// </summary>
        [OperationContract]
        SettingsFileStatus FileStatusCheck();
        
        [OperationContract]
        bool HasReadJsonFileSuccessfully();

        [OperationContract]
        string AssemblyVersion();

        [OperationContract]
        bool IsThereAPackageToInstall();

        [OperationContract]
        IEnumerable<PackageFqnWithDatesOfLogs> GetLogsForMenu();

        /// <summary>
        /// logDate is passed as a string, not as a DateTime.
        /// </summary>
        [OperationContract]
        IEnumerable<string> GetLog(string logFileName, string logDate);

        [OperationContract]
        void UpdateDefaultWebProxy(ProxySettings proxySettings);

        [OperationContract]
        void LogError(string error);

        [OperationContract]
        void LogInfo(string info);

        /// <summary>
        /// The restart flag is set and read as a pair through these two operations.
        /// </summary>
        [OperationContract]
        void SetRestartServicesFlag(bool restartServices);

        [OperationContract]
        bool GetRestartServicesFlag();

        [OperationContract]
        string GetMessageHubName();

        [OperationContract]
        string GetWebConfigurationInterfacePort();

        [OperationContract]
        ValidationResult RestartService(string fullyQualifiedName);

        /// <summary>
        /// Unlike ISchoolService.GetDatabaseUpdateSettings, this one takes no school Guid.
        /// </summary>
        [OperationContract]
        DatabaseUpdateSettings GetDatabaseUpdateSettings();

        [OperationContract]
        ValidationResult SaveDatabaseUpdateSettings(DatabaseUpdateSettings databaseUpdateSettings);
    }
}
