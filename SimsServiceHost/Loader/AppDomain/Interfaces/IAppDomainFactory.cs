namespace SimsServiceHost.Loader.AppDomain.Interfaces
{
    /// <summary>
    ///     Factory interface used to create instances of a IAppDomain
    /// </summary>
    public interface IAppDomainFactory
    {
        /// <summary>
        ///     Creates a non default(sandboxed) IAppDomain from the supplied name, config and hostname
        /// </summary>
        /// <param name="location">Location of the service</param>
        /// <param name="config">Configuration for the service</param>
        /// <param name="hostName">Host name for the service</param>
        /// <returns>An IAppDomain instance for the specified service</returns>
        IAppDomain Create(string location, string config, string hostName);
    }
}
