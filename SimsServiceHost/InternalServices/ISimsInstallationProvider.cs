using System.Collections.Generic;
using SimsService.Shared.Implementation;

namespace SimsServiceHost.InternalServices
{
    /// <summary>
    ///     Provider of registered Sims Installations
    /// </summary>
    internal interface ISimsInstallationProvider
    {
        /// <summary>
        ///     Gets the sims installations.
        /// </summary>
        /// <returns>A collection of <see cref="SimsInstallation"/></returns>
        IEnumerable<SimsInstallation> GetSimsInstallations();
    }
}
