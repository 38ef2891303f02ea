/*
 * Inactive is zero, so an unset HostMode field reads as Inactive.
 */
namespace SimsServiceHost.Common
{
    public enum HostMode
    {
        Inactive, Running, Installing, Uninstalling, NotRunning
    }
}
