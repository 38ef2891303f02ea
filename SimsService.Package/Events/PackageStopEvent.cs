/*
 * Empty message; receiving it makes Service call its abstract Stop.
 */
namespace SimsService.Package.Events
{
    public class PackageStopEvent
    {
    }
}
