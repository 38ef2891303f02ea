/*
 * Contract for applying proxy settings. The hosted service base class calls it.
 */
using SimsService.Shared.Implementation;

namespace SimsService.Shared.SDK
{
    public interface IProxySetter
    {
        void ConfigureWebProxy(ProxySettings proxySettings);
    }
}
