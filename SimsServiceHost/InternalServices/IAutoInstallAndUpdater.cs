/*
 * Contract to run automatic installation and updating against the supplied host.
 */
namespace SimsServiceHost.InternalServices
{
    internal interface IAutoInstallAndUpdater
    {
        void AutoInstallAndUpdate(IHost host);
    }
}
