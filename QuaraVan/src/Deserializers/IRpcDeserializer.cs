/*
 * Contract for response decoders: set the request Accept header, then turn an HTTP response into
 * an RpcType.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;

using QuaraVan.Rpc.Types;

namespace QuaraVan.Deserializers
{
    public interface IRpcDeserializer
    {
        void SetupAcceptHeaders(HttpRequestHeaders httpHeaders);
        Task<RpcType> DeserializeAsync(HttpResponseMessage httpResponse);        
    }
}
