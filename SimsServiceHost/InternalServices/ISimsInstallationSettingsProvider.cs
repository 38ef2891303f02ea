using System.Collections.Generic;
using SimsService.Shared.Implementation;
using System.Xml.Linq;
using SimsServiceHost.Common.Models;

namespace SimsServiceHost.InternalServices
{
    /// <summary>
    ///     Provider of registered SimsInstallations from the settings.xml file installed in the product
    /// </summary>
    internal interface ISimsInstallationSettingsProvider
    {
        /// <summary>
        ///     Gets the sims installations.
        /// </summary>
        /// <returns>A collection of <see cref="SimsInstallation"/></returns>
        /// <exception cref="System.HostInfoException"></exception>
        /// <exception cref="System.IO.FileNotFoundException"></exception>
        /// <exception cref="System.HostInfoException"></exception>
        /// <exception cref="System.IO.FileNotFoundException"></exception>
        IEnumerable<SimsInstallation> GetSimsInstallations();

        /// <summary>
        /// Gets the sims installations from the given document.
        /// </summary>
        /// <param name="document">The schools.xml document to check.</param>
        /// <returns>A collection of <see cref="SimsInstallation"/></returns>
        /// <exception cref="System.HostInfoException"></exception>
        /// <exception cref="System.IO.FileNotFoundException"></exception>
        /// <exception cref="System.HostInfoException"></exception>
        /// <exception cref="System.IO.FileNotFoundException"></exception>
        IEnumerable<SimsInstallation> GetSimsInstallations(XDocument document);

        /// <summary>
        /// Gets the flag from the settings file that specifies whether services must be restarted.
        /// </summary>
        /// <returns>True if restaart is required. False otherwise</returns>
        bool GetRestartServicesFlag();

        /// <summary>
        /// Sets the restart services flag.
        /// </summary>
        /// <param name="value">True if restart is required. False otherwise</param>
        void SetRestartServicesFlag(bool value);

        /// <summary>
        /// Get the settings for database update for a particular SIMS instance.
        /// </summary>
        /// <param name="uid">Uid of the SIMS instance</param>
        /// <returns>DatabaseUpdateSettings<DatabaseUpdateSettings></returns>
        DatabaseUpdateSettings GetDatabaseUpdateSettings(System.Guid uid);
    }
}
