/*
 * Fetches a service package zip into a working folder, installs its prerequisites and unpacks it,
 * and removes installed services. Download is called first: it clears and recreates the working
 * folder, asks the blob service API for a download URL using a bearer token obtained from
 * configured client credentials, and saves the zip there. For already loaded packages it also
 * checks that an executer exists for the manifest type. Install then takes the returned zip path,
 * runs prerequisites, unpacks, updates the auto-update counters and clears the working folder
 * again; its failures are logged rather than thrown, while Download rethrows after cleanup.
 */
namespace SimsServiceHost.InternalServices.Implementaton
{
    using System;
    using System.Linq;

    using SimsService.Shared.SDK;

    using SimsServiceHost.Common.FileSystem.Interfaces;
    using SimsServiceHost.Enums;
    using SimsServiceHost.Loader.Models;
    using SimsServiceHost.Packages.Executers.Interfaces;
    using SimsServiceHost.Packages.Unpackers.Interfaces;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using CuttingEdge.Conditions;

    using SimsServiceHost.Common;
    using SimsServiceHost.Common.Extensions;
    using Common.Configuration.Interfaces;
    using System.IO;
    using System.Text.RegularExpressions;

    internal class InstallManager : IInstallManager
    {
        private readonly ILogger _logger;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ISettingsResourceDownloader _resourceDownloader;
        private readonly IFileManager _fileManager;
        private readonly IPackageUnpackerFactory _packageUnpackerFactory;
        private readonly IAutoInstallFeedbackTracker _autoInstallFeedbackTracker;
        private readonly IPackageExecuterFactory _packageExecuterFactory;
        private readonly SimsServiceHost.Patches.IPatchInstaller _patchInstaller;

        /// <summary>
        /// Supplies the token that SendAsync puts in the Authorization header.
        /// </summary>
        private readonly IBearerTokenService _bearerTokenService;

        private readonly string _packageServerBaseAddress;

        /// <summary>
        /// Container name from the PackageDownloadContainer setting, sent as the blobName query
        /// parameter of the download API request.
        /// </summary>
        private readonly string _packageDownloadBlobContainer;

        private const string StsApiPath = "connect/token";
        private const string StsEndpointKey = "IdentityServer.BaseUrl";
        private const string SsmClientScopeKey = "IdentityServer.Scopes";
        /// <summary>
        /// These are configuration keys, not the values themselves; SendAsync looks up the client
        /// id and secret under them.
        /// </summary>
        private const string ClientId = "ClientId";
        private const string ClientSecKey = "ClientSecret";

        /// <summary>
        /// Key for the blob service base URL; the value under PackageDownloadKey is the API path
        /// appended to it.
        /// </summary>
        internal const string SSMPackageModuleBlobServiceEndpointKey = "SSMPackageModuleBlobService.BaseUrl";
        internal const string PackageDownloadKey = "SSMPackageModuleBlobService.PackageDownload";

        private readonly IConfigurationSettings _configurationSettings;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallManager"/> class.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="configurationSettings">Configuration.</param>
        /// <param name="fileSystemProvider">File System Provider</param>
        /// <param name="resourceDownloader">Resource Downloader</param>
        /// <param name="fileManager">Temporary File Manager</param>
        /// <param name="packageUnpackerFactory">Package Unpacker Factory</param>
        /// <param name="autoInstallFeedbackTracker">To track number of auto updates and errors.</param>
        /// <param name="packageExecuterFactory">Package Loading Strategy Factory</param>
        /// <param name="patchInstaller">Installs database patches</param>
        public InstallManager(ILogger logger, IConfigurationSettings configurationSettings, IFileSystemProvider fileSystemProvider, ISettingsResourceDownloader resourceDownloader, IFileManager fileManager, IPackageUnpackerFactory packageUnpackerFactory, IAutoInstallFeedbackTracker autoInstallFeedbackTracker, IPackageExecuterFactory packageExecuterFactory, Patches.IPatchInstaller patchInstaller, IBearerTokenService bearerTokenService)
        {
            Condition.Requires(logger).IsNotNull();
            Condition.Requires(configurationSettings).IsNotNull();
            Condition.Requires(fileSystemProvider).IsNotNull();
            Condition.Requires(resourceDownloader).IsNotNull();
            Condition.Requires(fileManager).IsNotNull();
            Condition.Requires(packageUnpackerFactory).IsNotNull();
            Condition.Requires(packageExecuterFactory).IsNotNull();
            Condition.Requires(patchInstaller).IsNotNull();

            this._logger = logger;
            this._fileSystemProvider = fileSystemProvider;
            this._resourceDownloader = resourceDownloader;
            this._fileManager = fileManager;
            this._packageUnpackerFactory = packageUnpackerFactory;
            this._autoInstallFeedbackTracker = autoInstallFeedbackTracker;
            this._packageExecuterFactory = packageExecuterFactory;
            this._patchInstaller = patchInstaller;
            // Settings are read once here, so later configuration changes do not reach this
            // instance's download container.
            this._packageServerBaseAddress = configurationSettings["packageServer"];
            this._packageDownloadBlobContainer = configurationSettings["PackageDownloadContainer"];
            this._configurationSettings = configurationSettings;
            this._bearerTokenService = bearerTokenService;
        }

        /// <summary>
        /// Perform package installation.
        /// </summary>
        /// <param name="versionQualifiedName">Name of package to perform installation</param>
        /// <param name="zipFileDownloadTargetPath">package zip path</param>
        /// <param name="isAutoUpdate">Is this an auto update</param>
        public void Install(string versionQualifiedName, string zipFileDownloadTargetPath, bool isAutoUpdate)
        {
            // Both arguments must be non-empty; Download returns a path suited to the second one.
            Condition.Requires(versionQualifiedName, "versionQualifiedNames").IsNotEmpty();
            Condition.Requires(zipFileDownloadTargetPath, "zipFileDownloadTargetPath").IsNotEmpty();
            
            this._logger.Debug("Beginning upgrade process");

            try
            {
                this._logger.Debug($"Beginning upgrade of {versionQualifiedName}");

                // The unpacking strategy is chosen by the factory from the zip path alone.
                var unpacker = this._packageUnpackerFactory.GetUnpackingStategyForType(zipFileDownloadTargetPath);

                // Prerequisites run before unpacking, so a package whose prerequisites fail is not
                // unpacked.
                var patchStatus = unpacker.InstallPrerequisites(versionQualifiedName, zipFileDownloadTargetPath);

                // Success and PartialSuccess both let installation continue, and any other status
                // throws into the catch below. The unpack that follows gets its folder name from
                // FullyQualifiedName, so Vendor.Pkg.1.2.3.4 is unpacked as Vendor.Pkg, with the
                // version built from the full name.
                if (patchStatus != PrerequisitesInstallationStatus.Success && patchStatus != PrerequisitesInstallationStatus.PartialSuccess)
                {
                    throw new Exception("Database patch application failed for " + versionQualifiedName);
                }

                // Unpack the zip file contents
                unpacker.Unpack(FullyQualifiedName(versionQualifiedName), new Common.Version(versionQualifiedName), zipFileDownloadTargetPath);
                this._logger.Debug($"Completed upgrade of {versionQualifiedName}.");

                // The update counter moves only when prerequisites and unpack both succeeded.
                if (isAutoUpdate)
                {
                    this._autoInstallFeedbackTracker.IncrementNumberOfUpdates();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and counted but not rethrown, so Install returns normally even
                // when the package was not installed.
                if (isAutoUpdate)
                {
                    this._autoInstallFeedbackTracker.IncrementNumberOfErrors();
                }

                this._logger.Error($"Unrecoverable error occurred during upgrade process of package {versionQualifiedName}.", ex);
            }

            // Cleanup runs after success and failure alike, and has its own try so a folder that
            // cannot be deleted is only logged.
            try
            {
                this.DeleteWorkingFolder();
            }
            catch (Exception ex)
            {
                this._logger.Error($"Error deleting working folder.", ex);
            }
            this._logger.Debug("Completed installation process.");
        }

        
        /// <summary>
        /// Calls GetPackagesDownloadAsync.
        /// </summary>
        /// <param name="versionQualifiedName">Qualified Name</param>
        /// <param name="isAlreadyLoaded">Is Already Loaded</param>
        /// <returns>zip file path as string.</returns>
        public string Download(string versionQualifiedName, bool isAlreadyLoaded)
        {
            Condition.Requires(versionQualifiedName, "versionQualifiedNames").IsNotEmpty();

            // Store package resource in temp folder
            var zipFilePath = Path.Combine(this._fileSystemProvider.WorkingFolder, $"{versionQualifiedName}.zip");
            // The zip is named after the versioned name inside the working folder, e.g.
            // Vendor.Pkg.1.2.3.4.zip, and that file name is also the packageName sent to the API.
            try
            {
                // Deleting and then recreating the folder removes files left by an earlier
                // download before the new zip is written.
                this.PrepareWorkingFolder();

                // Download the zip file to the temp folder
                this.GetPackagesDownloadAsync(zipFilePath);

                // Test the package only if it is already loaded.
                if (isAlreadyLoaded)
                {
                    // For packages that are already loaded, the manifest.subservice entry is read
                    // straight from the downloaded zip so the package can be tested before
                    // install.
                    var manifest = SimsServiceHost.Utils.ZipHelper.GetObjectFromZip<PackageManifest>(zipFilePath, "manifest.subservice");

                    // HostService packages skip the executer test, and the type comparison ignores
                    // case.
                    if (!manifest.Type.Equals("HostService", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Test loading package 
                        var executer = this._packageExecuterFactory.Create(new InstalledPackage() { Manifest = manifest }, this._logger);

                        // A null executer means the factory has no loading strategy for this
                        // manifest type, so the upgrade is refused before anything is installed.
                        if (executer == null)
                        {
                            // No package strategy to handle this
                            throw new Exception($"This version of Sims Services Manager is unable to upgrade this package type ({manifest.Type}). Please upgrade Sims Services Manager.");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure removes the working folder, including a partly written zip, and the
                // bare throw keeps the original stack trace.
                this.DeleteWorkingFolder();
                throw;
            }

            // The caller receives the zip path to pass to Install.
            return zipFilePath;
        }

        /// <summary>
        /// Verify and invoke the prerequisites for the selected package.
        /// </summary>
        /// <param name="package">Package to verify patch for</param>
        public void VerifyPrerequisites(InstalledPackage package)
        {
            // A non-Success status is logged and processing continues; this method does not throw
            // for it.
            this._logger.Debug($"Beginning verifying prerequisites for {package.Manifest.FullyQualifiedVersionedName}.");

            var status = this._patchInstaller.VerifyPrerequisites(package);

            if (status != PrerequisitesInstallationStatus.Success)
            {
                this._logger.Error($"Prerequisite verification failed for {package.Manifest.FullyQualifiedVersionedName}: {status}. Continuing.");
            }
        }
        
        /// <summary>
        /// Perform package uninstall requested by optional DAU argument.
        /// </summary>
        /// <param name="host">Host to uninstall services from</param>
        /// <param name="fullyQualifiedName">Name of package to perform uninstall on</param>
        public void Uninstall(IHost host, string fullyQualifiedName)
        {
            Condition.Requires(host, "host").IsNotNull();
            Condition.Requires(fullyQualifiedName, "fullyQualifiedNames").IsNotEmpty();

            // Single throws when no installed service has this name, or when more than one does,
            // so an unknown package fails here.
            var currentInstalledPackage = host.GetServices().Single(x => x.FullyQualifiedName == fullyQualifiedName);
            
            // Only an unloaded service is deleted; for any other status the method returns without
            // changing anything.
            if (currentInstalledPackage.Status == Common.Enums.SubServiceStatus.Unloaded)
            {
                try
                {
                    this._logger.Debug(string.Format("Beginning uninstall process for {0}", fullyQualifiedName));                   
                    // The service folder is deleted first, then empty package subfolders are
                    // pruned.
                    this._fileSystemProvider.DeleteServicesFolderIfExists(fullyQualifiedName);
                    this._fileSystemProvider.DeletePackageSubFoldersIfEmpty();
                    this._logger.Debug(string.Format("Finished uninstall process for {0}", fullyQualifiedName));                    
                }
                catch (Exception ex)
                {
                    // The failure is logged, then rethrown wrapped in UninstallException with the
                    // original exception as its inner exception.
                    string message = string.Format("Unable to complete uninstall process for {0} deleting working folder.", fullyQualifiedName);
                    this._logger.Error(message, ex);
                    throw new InternalServices.Exceptions.UninstallException(message, ex);
                }
            }
        }

        #region Helper Methods

        /// <summary>
        /// Download zip from package store.
        /// </summary>
        /// <param name="versionQualifiedName">Package versioned name</param>
        /// <param name="zipFileDownloadTargetPath">Daynamic Update zip file download path.</param>
        private void DownloadPackagesZipFromStore(string versionQualifiedName, string zipFileDownloadTargetPath)
        {
            try
            {
                var uri = _packageServerBaseAddress.AppendRelativeUri($"{versionQualifiedName}.zip");
                this._resourceDownloader.DownloadFile(uri, zipFileDownloadTargetPath);
                this._logger.Debug($"Downloaded zip for package:{versionQualifiedName}");
            }
            catch (Exception ex)
            {
                this._logger.Error($"Could not download the zip for package:{versionQualifiedName}", ex);
            }
        }

        /// <summary>
        /// Gets a bearer token, asks the API for a download URL, downloads the zip from that URL to
        /// zipFilePath, and returns a status message.
        /// </summary>
        private async Task<string> SendAsync(HttpRequestMessage request, string zipFilePath)
        {
            try
            {
                // Values are looked up under the ClientId and ClientSecret keys and exchanged for
                // a token on every call.
                string clientId = _configurationSettings[ClientId];
                string clientSecret = _configurationSettings[ClientSecKey];

                var token = await _bearerTokenService.RequestToken(clientId, clientSecret);

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // A new client is created per call and disposed afterwards; its one-hour timeout
                // covers only this API request, since the zip itself is fetched by the resource
                // downloader.
                using (var client = new HttpClient
                {
                    Timeout = TimeSpan.FromHours(1) // 1 hour timeout set to download the large file 
                })
                {
                    _logger.Information($"Request package.zip download from URL- {request.RequestUri}");
                    using (var response = await client.SendAsync(request))
                    {
                        // On success the response body is the download URL, not the zip bytes.
                        if (response.IsSuccessStatusCode)
                        {
                            string downloadUrl = response.Content.ReadAsStringAsync().Result;
                            // Every double quote is removed from the body, so a quoted value such
                            // as "abc" becomes abc.
                            downloadUrl = Regex.Replace(downloadUrl, "\"", "");

                            this._resourceDownloader.DownloadFile(downloadUrl, zipFilePath);

                            _logger.Information($"Package zip downloaded successfully at path - {zipFilePath} : {response.StatusCode}");
                            return $"Successfully downloaded:{zipFilePath}";
                        }
                        else
                        {
                            // A non-success status is logged with the request URL, then thrown
                            // with the status code name as the message, e.g. NotFound.
                            _logger.Error($"Failed to download package.zip from URL- {request.RequestUri} : {response.StatusCode}");
                            throw new Exception(response.StatusCode.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged here and rethrown, and GetPackagesDownloadAsync logs it
                // again before rethrowing.
                _logger.Error("An error occurred while sending the request in the SendAsync method.", ex);
                throw;
            }
        }

        /// <summary>
        /// Synchronous despite its name: it builds the request and blocks until SendAsync
        /// completes.
        /// </summary>
        private string GetPackagesDownloadAsync(string zipFilePath)
        {
            try
            {
                // The base URL must be absolute or the Uri constructor throws. Its string form is
                // joined to the configured API path with no separator added here, so any slash
                // between them has to come from the settings.
                var SSMPackageModuleBlobServiceEndpoint = new Uri(_configurationSettings[SSMPackageModuleBlobServiceEndpointKey]);
                // The query carries packageName, the zip file name such as Vendor.Pkg.1.2.3.4.zip,
                // and blobName, the configured container.
                var apiUrl = $"{SSMPackageModuleBlobServiceEndpoint}{_configurationSettings[PackageDownloadKey]}?packageName={Path.GetFileName(zipFilePath)}&blobName={_packageDownloadBlobContainer}";

                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, new Uri(apiUrl));

                var task = SendAsync(req, zipFilePath);

                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so the catches below see HttpRequestException directly.
                return task.GetAwaiter().GetResult();
            }
            catch (HttpRequestException ex)
            {
                // Both catches only log and rethrow, so the exception reaches Download, which
                // clears the working folder.
                _logger.Error($"Failed to make HTTP request: {ex.Message}", ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Unexpected error in GetPackagesBytesAsync method: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Get qualified name from versioned name.
        /// </summary>
        /// <param name="versionQualifiedName">Versioned name.</param>
        /// <returns>Qualified name.</returns>
        private string FullyQualifiedName(string versionQualifiedName)
        {
            // Removes the last four dot-separated segments, the version: Vendor.Pkg.1.2.3.4
            // becomes Vendor.Pkg after four cuts.
            var fullyQualifedName = versionQualifiedName;

            for (int i = 0; i < 4; i++)
            {
                // With fewer than four dots, LastIndexOf returns -1 and Substring throws
                // ArgumentOutOfRangeException, which the catch in Install logs.
                fullyQualifedName = fullyQualifedName.Substring(0, fullyQualifedName.LastIndexOf('.'));
            }

            return fullyQualifedName;
        }

        /// <summary>
        /// Prepares the working folder. This folder is used to store the downloaded package and for manifest tests
        /// </summary>
        private void PrepareWorkingFolder()
        {
            // Deleting first guarantees an empty folder even when an earlier run left one behind.
            this.DeleteWorkingFolder();
            this._fileSystemProvider.CreateWorkingFolderIfNotExists();
        }

        /// <summary>
        /// Deletes the working folder
        /// </summary>
        private void DeleteWorkingFolder()
        {
            // The existence check makes this a no-op when there is no working folder.
            if (this._fileManager.DirectoryExists(this._fileSystemProvider.WorkingFolder))
            {
                this._fileManager.DeleteDirectory(this._fileSystemProvider.WorkingFolder, true);
            }
        }

        #endregion
    }
}
