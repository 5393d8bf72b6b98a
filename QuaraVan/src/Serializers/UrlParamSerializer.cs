/*
 * Encodes an RpcCall entirely into the URL, using the form serializer's walk. Members keyed "/"
 * become path segments after the method name, all other members become the query string, and the
 * request carries no body.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using QuaraVan.Rpc.Types;

namespace QuaraVan.Serializers
{
    public class UrlParamSerializer : IRpcSerializer
    {
        public static UrlParamSerializer Instance = new UrlParamSerializer();

        public HttpRequestMessage Serialize(string url, HttpMethod httpMethod, RpcCall rpcCall)
        {
            var resultUrl = url + rpcCall.MethodName;

            var arrayParams = new StringBuilder();

            // Shares the form encoder, so keys and values are URL-escaped the same way.
            var arrayPath = WwwFormUrlSerializer.SerializeArray(rpcCall.Parameters, arrayParams);

            if (arrayPath.Length > 0)
            {
                resultUrl += arrayPath;
            }

            // The "?" is added only when at least one query pair exists.
            if (arrayParams.Length > 0)
            {
                resultUrl += '?';
                resultUrl += arrayParams.ToString();
            }

            return new HttpRequestMessage(httpMethod, resultUrl);
        }
    }
}
