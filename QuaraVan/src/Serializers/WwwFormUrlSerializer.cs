/*
 * Encodes an RpcCall as an application/x-www-form-urlencoded request body. Its static helpers,
 * which the URL-parameter serializer also uses, walk the parameter array and split struct members
 * into path segments and key=value pairs. Path text is returned up the recursion, while pairs are
 * appended to one shared StringBuilder. Structs anywhere in nested arrays therefore feed the same
 * pair text, in order.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using QuaraVan.Rpc.Types;

namespace QuaraVan.Serializers
{
    public class WwwFormUrlSerializer : IRpcSerializer
    {
        public static WwwFormUrlSerializer Instance = new WwwFormUrlSerializer();

        public HttpRequestMessage Serialize(string url, HttpMethod httpMethod, RpcCall rpcCall)
        {
            var resultUrl = url + rpcCall.MethodName;

            var arrayParams = new StringBuilder();

            var arrayPath = SerializeArray(rpcCall.Parameters, arrayParams);

            if (arrayPath.Length > 0)
            {
                resultUrl += arrayPath;
            }

            var result = new HttpRequestMessage(httpMethod, resultUrl);

            if (arrayParams.Length > 0)
            {
                // StringContent brings its own text/plain content type, so the header is replaced
                // afterwards. With no pairs, the request has no body.
                result.Content = new StringContent(arrayParams.ToString());
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            }

            return result;
        }

        /// <summary>
        /// Each parameter must be a struct or array; anything else throws. The return value is the
        /// concatenated path segments, in parameter order.
        /// </summary>
        internal static string SerializeArray(RpcArray array, StringBuilder sb)
        {
            string arrayPath = string.Empty;

            for (int i = 0, count = array.Count; i < count; i++)
            {
                RpcType rpcType = array[i];
                switch (rpcType.TypeId)
                {
                    case RpcTypeId.E_STRUCT:
                        arrayPath += SerializeStruct(rpcType.GetAsStruct(), sb);
                        break;
                    case RpcTypeId.E_ARRAY:
                        arrayPath += SerializeArray(rpcType.GetAsArray(), sb);
                        break;
                    default:
                        throw new Exception(String.Format("Unsoported RpcType({0}) in current protocol", rpcType.TypeId));
                }
            }

            return arrayPath;
        }

        internal static string SerializeStruct(RpcStruct rpcStruct, StringBuilder sb)
        {
            string result = string.Empty;

            foreach (var item in rpcStruct)
            {
                // A member keyed "/" is a path segment rather than a pair, and several such
                // members append several segments. Slashes inside the value are escaped, so "a/b"
                // becomes "/a%2Fb".
                if (item.Key == "/")
                {
                    result += '/' + Uri.EscapeDataString(BaseRpcTypeToString(item.Value));
                }
                else
                {
                    // The "&" check looks at the shared builder rather than this struct, so pairs
                    // coming from different structs are still separated.
                    if (sb.Length > 0)
                        sb.Append("&");

                    // Keys and values are escaped, so "&" or "=" inside them keeps the pair
                    // structure.
                    sb.Append(Uri.EscapeDataString(item.Key)).Append("=").Append(Uri.EscapeDataString(BaseRpcTypeToString(item.Value)));
                }
            }

            return result;
        }

        /// <summary>
        /// Only long, double, string and bool can be rendered; binary data, null, dates and nested
        /// containers all throw.
        /// </summary>
        internal static string BaseRpcTypeToString(RpcType rpcType)
        {
            switch (rpcType.TypeId)
            {
                case RpcTypeId.E_LONG:
                    // The invariant culture keeps numbers locale-independent, so 0.5 is always
                    // "0.5" and never "0,5".
                    return rpcType.GetAsLong().Value.ToString(CultureInfo.InvariantCulture);
                case RpcTypeId.E_DOUBLE:
                    return rpcType.GetAsDouble().Value.ToString(CultureInfo.InvariantCulture);
                case RpcTypeId.E_STRING:
                    return rpcType.GetAsString().Value;
                case RpcTypeId.E_BOOLEAN:
                    // bool.ToString gives the capitalised "True" or "False".
                    return rpcType.GetAsBool().Value.ToString();
                default:
                    throw new Exception(String.Format("Unsoported RpcType({0}) in current protocol", rpcType.TypeId));
            }
        }
    }
}
