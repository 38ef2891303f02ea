/*
 * Lists installations, reads and writes the flag that asks for services to be restarted, and gives
 * database update settings for one installation by its Guid.
 */
namespace SimsServiceHost.InternalServices
{
    using System;
    using System.Collections.Generic;

    using global::SimsService.Shared.Implementation;
    using SimsServiceHost.Common.Models;

    internal interface ISimsInstallationSettingsService
    {
        IEnumerable<SimsInstallation> GetSimsInstallations();

        void SetRestartServicesFlag(bool value);

        bool GetRestartServicesFlag();

        DatabaseUpdateSettings GetDatabaseUpdateSettings(Guid uid);
    }
}
