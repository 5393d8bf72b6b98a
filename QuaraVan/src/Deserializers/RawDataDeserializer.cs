/*
 * Passes the response body through unchanged as binary data; it clears the Accept header and adds
 * nothing, so no media type is requested.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;

using QuaraVan.Rpc.Types;

namespace QuaraVan.Deserializers
{
    public class RawDataDeserializer : IRpcDeserializer
    {
        public static RawDataDeserializer Instance = new RawDataDeserializer();

        public void SetupAcceptHeaders(HttpRequestHeaders httpHeaders)
        {
            httpHeaders.Accept.Clear();
        }

        public async Task<RpcType> DeserializeAsync(HttpResponseMessage httpResponse)
        {
            return new RpcBinaryData( await httpResponse.Content.ReadAsByteArrayAsync() );
        }
    }
}
