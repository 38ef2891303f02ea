/*
 * Returns a Version; this is SimsServiceHost.Common.Version, not System.Version.
 */
using SimsServiceHost.Common;

namespace SimsServiceHost.InternalServices
{
    internal interface ISimsSqlServerVersionFetcher
    {
        Version GetVersion();
    }
}
