/*
 * Loads and saves proxy settings, and the second Get overload works from an XDocument the caller
 * already holds.
 */
using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Models;
using System.Xml.Linq;

namespace SimsServiceHost.Common.Proxy
{
    public interface IProxyProvider
    {
        ProxySettings Get();
        ProxySettings Get(XDocument document);
        ValidationResult Save(ProxySettings proxySettings);
    }
}
