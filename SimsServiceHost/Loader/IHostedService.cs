using SimsService.Shared.Implementation;

namespace SimsServiceHost.Loader
{
    /// <summary>
    ///     Interface over an instance of a SimsService
    /// </summary>
    public interface IHostedService
    {
        /// <summary>
        ///     Initialises hosting of the SimsServiceWrapper in the hosted AppDomain.
        /// </summary>
        /// <param name="localDataFolder">The data folder for the sims service</param>
        /// <param name="schools">The schools information.</param>
        void Start(string localDataFolder, System.Collections.Generic.IEnumerable<SimsInstallation> schools);

        /// <summary>
        ///     Stops the service in it's hosted AppDomain.
        /// </summary>
        void Stop();

        /// <summary>
        /// sets proxy settings to Ssp service
        /// </summary>
        /// <param name="proxySettings"></param>
        void SetProxySettings(ProxySettings proxySettings);
    }
}
