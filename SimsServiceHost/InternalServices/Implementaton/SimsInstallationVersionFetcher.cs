/*
 * Reports one version for all hosted Sims installations. It reads the configured installations
 * from the settings service, asks the version provider for their versions, and requires them to
 * agree. A single version is returned as is. Several versions must all match the first, or
 * HostedSimsVersionsDoNotMatchException is thrown. An empty list ends in
 * ConfigurationErrorsException.
 */
using System.Configuration;
using System.Linq;
using SimsServiceHost.Common;
using SimsServiceHost.InternalServices.Exceptions;
using SimsService.Shared.Implementation;

namespace SimsServiceHost.InternalServices.Implementaton
{
    /// <summary>
    /// Fetcher of version for configured hosted Sims installation.
    /// </summary>
    internal class SimsInstallationVersionFetcher : ISimsSqlServerVersionFetcher
    {
        private readonly ISimsInstallationSettingsService _simsInstallationSettingsService;
        private readonly ISimsInstallationVersionProvider _simsInstallationVersionProvider;

        /// <summary>
        /// Constructor for SimsInstallationVersionFetcher.
        /// </summary>
        /// <param name="simsInstallationSettingsService">The settings for the Sims installations.</param>
        /// <param name="simsInstallationVersionProvider">The provider that can return versions for installations.</param>
        public SimsInstallationVersionFetcher(ISimsInstallationSettingsService simsInstallationSettingsService, ISimsInstallationVersionProvider simsInstallationVersionProvider)
        {
            _simsInstallationSettingsService = simsInstallationSettingsService;
            _simsInstallationVersionProvider = simsInstallationVersionProvider;
        }

        Version ISimsSqlServerVersionFetcher.GetVersion()
        {
            var simsInstallations = _simsInstallationSettingsService.GetSimsInstallations();
            // ToList produces the versions once, so Count, First and RemoveAt all work on the same
            // list.
            var simsInstallationVersions = _simsInstallationVersionProvider.GetSimsInstallationsVersions(simsInstallations).ToList();
            if (simsInstallationVersions.Count == 1)
            {
                return simsInstallationVersions.First();
            }
            if (simsInstallationVersions.Count > 1)
            {
                var firstVersion = simsInstallationVersions.First();
                // The first entry is removed so the loop compares only the remaining versions
                // against it. For versions A, A, B the loop checks A and then B, and throws on B.
                simsInstallationVersions.RemoveAt(0);
                foreach (var simsInstallationVersion in simsInstallationVersions)
                {
                    // Each later version is compared with the first using the Version type's !=
                    // operator.
                    if (simsInstallationVersion != firstVersion)
                    {
                        throw new HostedSimsVersionsDoNotMatchException();
                    }
                }
                return firstVersion;
            }
            //Should never happen
            throw new ConfigurationErrorsException("Expected at least one SimsInstallation or an exception. Dependencies are configured incorrectly or behaviour has changed.");
        }
    }
}
