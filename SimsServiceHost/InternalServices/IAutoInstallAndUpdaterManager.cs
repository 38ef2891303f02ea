/*
 * Start and Stop control, plus a call that installs or updates at scheduled time.
 */
namespace SimsServiceHost.InternalServices
{
    internal interface IAutoInstallAndUpdaterManager
    {
        void Start(IHost host);

        void Stop();

        void AutoInstallOrUpdateOnScheduledTime(IHost host);
    }
}
