/*
 * Passes straight through to ISimsInstallationSettingsProvider for the installation list, the
 * restart-services flag and per-installation database update settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CuttingEdge.Conditions;
using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Models;

namespace SimsServiceHost.InternalServices.Implementaton
{
    /// <summary>
    /// The schools (SIMS installations) and the services settings kept in Settings.xml.
    /// </summary>
    internal class SimsInstallationSettingsService : ISimsInstallationSettingsService
    {
        private readonly ISimsInstallationSettingsProvider _simsInstallationSettingsProvider;

        public SimsInstallationSettingsService(ISimsInstallationSettingsProvider simsInstallationSettingsProvider)
        {
            Condition.Requires(simsInstallationSettingsProvider, "simsInstallationSettingsProvider").IsNotNull();

            _simsInstallationSettingsProvider = simsInstallationSettingsProvider;
        }

        public IEnumerable<SimsInstallation> GetSimsInstallations()
        {
            // ToList takes a snapshot: callers can enumerate it repeatedly without reading the
            // provider again, and later provider changes do not appear in a list already returned.
            return _simsInstallationSettingsProvider.GetSimsInstallations().ToList();
        }

        public void SetRestartServicesFlag(bool value)
        {
            // This class keeps no state of its own; the flag lives wholly with the provider.
            _simsInstallationSettingsProvider.SetRestartServicesFlag(value);
        }

        public bool GetRestartServicesFlag()
        {
            return _simsInstallationSettingsProvider.GetRestartServicesFlag();
        }

        public DatabaseUpdateSettings GetDatabaseUpdateSettings(Guid uid)
        {
            return _simsInstallationSettingsProvider.GetDatabaseUpdateSettings(uid);
        }
    }
}
