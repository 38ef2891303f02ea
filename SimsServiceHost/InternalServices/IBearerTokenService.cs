/*
 * Asynchronously exchanges a client id and secret for a bearer token string.
 */
using System.Threading.Tasks;

namespace SimsServiceHost.InternalServices
{
    public interface IBearerTokenService
    {
        Task<string> RequestToken(string clientId, string clientSecret);
    }
}
