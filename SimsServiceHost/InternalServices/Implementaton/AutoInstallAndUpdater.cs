/*
 * Decides which licensed packages to install or upgrade automatically and runs those installs
 * through the host. Each package reported by discovery must be compatible with every licensed
 * school; an incompatible one only raises the error count in the feedback tracker. Upgrades follow
 * the AutoUpdate setting and new installs follow the AutoInstall setting, and a package's own
 * force flag overrides either one. A single service restart message is sent after all installs,
 * and only when at least one install was started.
 */
using System.Collections.Generic;
using SimsService.Events;
using SimsService.Messaging;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Packages.Discovery.Interfaces;
using SimsServiceHost.Packages.Managment.Interfaces;

namespace SimsServiceHost.InternalServices.Implementaton
{
    internal class AutoInstallAndUpdater : IAutoInstallAndUpdater
    {
        private readonly IPackageAutoInstallAndUpdateProvider _packageAutoInstallAndUpdateProvider;
        private readonly IPackageDiscovery _packageDiscovery;
        private readonly IAutoInstallFeedbackTracker _autoInstallFeedbackTracker;

        public AutoInstallAndUpdater(IPackageAutoInstallAndUpdateProvider packageAutoInstallAndUpdateProvider,
            IPackageDiscovery packageDiscovery,
            IAutoInstallFeedbackTracker autoInstallFeedbackTracker)
        {
            _packageAutoInstallAndUpdateProvider = packageAutoInstallAndUpdateProvider;
            _packageDiscovery = packageDiscovery;
            _autoInstallFeedbackTracker = autoInstallFeedbackTracker;
        }

        /// <summary>
        /// This is an explicit interface implementation, so it can only be called through
        /// IAutoInstallAndUpdater.
        /// </summary>
        void IAutoInstallAndUpdater.AutoInstallAndUpdate(IHost host)
        {
            var packagesLicensedToAnySchool = _packageDiscovery.GetPackagesLicensedToAnySchool();
            PackageAutoInstallAndUpdateSettings autoInstallAndUpdateSettings = _packageAutoInstallAndUpdateProvider.Get();
            var packagesToAutoInstallAndUpdate = new List<AvailablePackagesWithSchoolSimsVersionCheck>();

            foreach (var availablePackageWithSchoolSimsVersionCheck in packagesLicensedToAnySchool)
            {
                // The error count is the only trace left of a skipped package; nothing is logged
                // here.
                if (!availablePackageWithSchoolSimsVersionCheck.IsCompatibleWithAllLicensedSchools)
                {
                    _autoInstallFeedbackTracker.IncrementNumberOfErrors();
                    continue;
                }

                if (availablePackageWithSchoolSimsVersionCheck.IsUpgradeToInstalledPackage)
                {
                    if (autoInstallAndUpdateSettings.AutoUpdate || availablePackageWithSchoolSimsVersionCheck.ForceUpdate)
                    {
                        packagesToAutoInstallAndUpdate.Add(availablePackageWithSchoolSimsVersionCheck);
                    }
                }
                else
                {
                    if (autoInstallAndUpdateSettings.AutoInstall || availablePackageWithSchoolSimsVersionCheck.ForceInstall)
                    {
                        packagesToAutoInstallAndUpdate.Add(availablePackageWithSchoolSimsVersionCheck);
                    }
                }
            }

            if (packagesToAutoInstallAndUpdate.Count > 0)
            {
                foreach (var package in packagesToAutoInstallAndUpdate)
                {
                    // The install identifier is the fully qualified name followed by a dot and the
                    // version's text. For example, name a.b with a version whose text is 1.2 gives
                    // a.b.1.2.
                    host.Install(string.Format("{0}.{1}", package.FullyQualifiedName, package.Version), true);
                }

                // This is sent once per call, after the loop, so several installs lead to a single
                // restart.
                EventAggregator.SendMessage(new ServiceRestart());
            }
        }
    }
}
