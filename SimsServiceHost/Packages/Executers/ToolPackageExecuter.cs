/*
 * Stands for a tool package that this executer never runs. It exposes the installed package and
 * its SIMS version range, but its status stays Unloaded for its whole life, and every lifecycle
 * call and proxy update throws NotSupportedException. Unlike the other executers, these failures
 * are thrown rather than returned as ValidationErrors.
 */
using System;
using CuttingEdge.Conditions;
using SimsServiceHost.Common;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Loader.Models;
using SimsServiceHost.Packages.Executers.Interfaces;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;

namespace SimsServiceHost.Packages.Executers
{
    class ToolPackageExecuter : IPackageExecuter
    {
        private readonly InstalledPackage _installedPackage;
        private readonly ILogger _logger;
        private readonly IFileSystemProvider _fileSystemProvider;
        /// <summary>
        /// Readonly and set to Unloaded in the constructor, so Status never changes.
        /// </summary>
        private readonly SubServiceStatus _serviceStatus;

        public ToolPackageExecuter(InstalledPackage installedPackage, ILogger logger, IFileSystemProvider fileSystemProvider)
        {
            Condition.Requires(installedPackage, "installedPackage").IsNotNull();
            Condition.Requires(logger, "logger").IsNotNull();
            Condition.Requires(fileSystemProvider, "localDataPathProvider").IsNotNull();

            _installedPackage = installedPackage;
            _logger = logger;
            _fileSystemProvider = fileSystemProvider;
            _serviceStatus = SubServiceStatus.Unloaded;
        }

        public InstalledPackage Package
        {
            get { return _installedPackage; }
        }

        public SubServiceStatus Status
        {
            get { return _serviceStatus; }
        }

        /// <summary>
        /// The four lifecycle members are explicit interface implementations, so these throwing
        /// calls are reachable only through IPackageExecuter.
        /// </summary>
        SubServiceStatusWithErrors IPackageExecuter.Load()
        {
            throw new NotSupportedException();
        }

        SubServiceStatusWithErrors IPackageExecuter.Start()
        {
            throw new NotSupportedException();
        }

        SubServiceStatusWithErrors IPackageExecuter.Stop()
        {
            throw new NotSupportedException();
        }

        SubServiceStatusWithErrors IPackageExecuter.Unload()
        {
            throw new NotSupportedException();
        }

        public void SetProxySettings(ProxySettings proxySettings)
        {
            // Public, and it throws as well, because there is no running code to receive proxy
            // settings.
            throw new NotSupportedException();
        }

        public Common.Version MinimumSimsVersion { get { return _installedPackage.MinimumSimsVersion; } }

        public Common.Version MaximumSimsVersion { get { return _installedPackage.MaximumSimsVersion; } }
    }
}
