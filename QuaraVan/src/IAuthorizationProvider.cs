/*
 * Contract for adding authorization to outgoing requests and updating it from responses.
 */
using System.Net.Http;

namespace QuaraVan
{
    public interface IAuthorizationProvider
    {
        void AuthorizeRequest(HttpRequestMessage requestToAuthorize);
        void UpdateAuthorizationData(HttpResponseMessage httpResponse);
    }
}
