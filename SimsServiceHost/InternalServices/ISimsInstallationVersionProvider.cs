using SimsService.Shared.Implementation;
using System.Collections.Generic;

namespace SimsServiceHost.InternalServices
{
    /// <summary>
    /// The result uses SimsServiceHost.Common.Version, not System.Version, and the explicit
    /// qualifier keeps that choice.
    /// </summary>
    public interface ISimsInstallationVersionProvider
    {
        /// <summary>
        /// Gets the Sims version for every <see cref="SimsInstallation"/>.
        /// </summary>
        /// <param name="simsInstallations">The sims installations to obtain versions for.</param>
        /// <returns>A collection of each sims version.</returns>
        IEnumerable<Common.Version> GetSimsInstallationsVersions(IEnumerable<SimsInstallation> simsInstallations);
    }
}
