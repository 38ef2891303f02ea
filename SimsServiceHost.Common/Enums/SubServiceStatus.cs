/*
 * The values after Stopped continue the implicit numbering, from Unloaded as 4 up to 9, and
 * inserting a member shifts every later value.
 */
namespace SimsServiceHost.Common.Enums
{
    public enum SubServiceStatus
    {
        Transitioning, // 0
        Installed, // 1
        Started, // 2
        Stopped, // 3
        Unloaded,
        Loading,
        Starting,
        Stopping,
        Unloading,
        NotReadySchoolNotLicensedForPackage
    }
}
