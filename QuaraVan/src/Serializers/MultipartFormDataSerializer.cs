/*
 * Encodes an RpcCall as a multipart/form-data request sent to the base URL plus the method name.
 * The top-level parameters must be structs or arrays. Arrays are flattened recursively, and each
 * struct member becomes one form part named by its key. Member values must be scalars, optionally
 * wrapped in an RpcAttributedValue whose "filename" attribute turns the part into a file upload.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using QuaraVan.Rpc.Types;

namespace QuaraVan.Serializers
{
    public class MultipartFormDataSerializer : IRpcSerializer
    {
        public static MultipartFormDataSerializer Instance = new MultipartFormDataSerializer();

        /// <summary>
        /// Every request uses this same fixed boundary string.
        /// </summary>
        private const string MultipartBoundary = "--7ed68b9f16214212a8a1e02bda401646--";

        public HttpRequestMessage Serialize(string url, HttpMethod httpMethod, RpcCall rpcCall)
        {
            var resultUrl = url + rpcCall.MethodName;
            var mpData = new MultipartFormDataContent(MultipartBoundary);

            SerializeMultipartArray(rpcCall.Parameters, mpData);

            // Content is set even when there are no parameters, which gives an empty multipart
            // body.
            return new HttpRequestMessage(httpMethod, resultUrl) { Content = mpData };
        }

        private void SerializeMultipartArray(RpcArray array, MultipartFormDataContent mpData)
        {
            // Arrays nested at any depth contribute their structs to the same flat form, in order.
            for (int i = 0, count = array.Count; i < count; i++)
            {
                RpcType rpcType = array[i];
                switch (rpcType.TypeId)
                {
                    case RpcTypeId.E_STRUCT:
                        SerializeMultipartStruct(rpcType.GetAsStruct(), mpData);
                        break;
                    case RpcTypeId.E_ARRAY:
                        SerializeMultipartArray(rpcType.GetAsArray(), mpData);
                        break;
                    default:
                        // A scalar at this level has no key to become a form field name, so it is
                        // rejected.
                        throw new Exception(String.Format("Unsoported RpcType({0}) in current protocol", rpcType.TypeId));
                }
            }
        }

        private void SerializeMultipartStruct(RpcStruct rpcStruct, MultipartFormDataContent mpData)
        {
            foreach (var item in rpcStruct)
            {
                // Struct members are added in enumeration order. A struct or array nested inside a
                // struct reaches BaseRpcTypeToHttpContent and throws there.
                SerializeMultipartBaseRpcType(item.Key, item.Value, mpData);
            }
        }

        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        private void SerializeMultipartBaseRpcType(string paramName, RpcType rpcType, MultipartFormDataContent mpData)
        {
            if (rpcType.TypeId == RpcTypeId.E_ATTRIBUTED_VALUE)
            {
                // The cast relies on the type id matching the RpcAttributedValue class. Only the
                // "filename" attribute is read; any other attributes have no effect.
                var rpcAttributedValue = rpcType as RpcAttributedValue;

                if (rpcAttributedValue.Attributes.TryGetValue("filename", out var fileName))
                {
                    // With a file name, the part's content disposition carries a filename, so the
                    // server sees it as a file field.
                    mpData.Add(BaseRpcTypeToHttpContent(rpcAttributedValue.Value), paramName, fileName);
                }
                else
                {
                    mpData.Add(BaseRpcTypeToHttpContent(rpcAttributedValue.Value), paramName);
                }
            }
            else
            {
                mpData.Add(BaseRpcTypeToHttpContent(rpcType), paramName);
            }
        }

        /// <summary>
        /// Converts one scalar to a part body. Numbers use the invariant culture, so 1.5 is sent as
        /// "1.5" whatever the machine's locale.
        /// </summary>
        private HttpContent BaseRpcTypeToHttpContent(RpcType rpcType)
        {
            switch (rpcType.TypeId)
            {
                case RpcTypeId.E_LONG:
                    return new StringContent(rpcType.GetAsLong().Value.ToString(CultureInfo.InvariantCulture));
                case RpcTypeId.E_DOUBLE:
                    return new StringContent(rpcType.GetAsDouble().Value.ToString(CultureInfo.InvariantCulture));
                case RpcTypeId.E_STRING:
                    return new StringContent(rpcType.GetAsString().Value);
                case RpcTypeId.E_BOOLEAN:
                    // bool.ToString yields the capitalised "True" or "False".
                    return new StringContent(rpcType.GetAsBool().Value.ToString());
                case RpcTypeId.E_BINARY_DATA:
                {
                    // Binary data is sent as raw bytes, not Base64. Null, date-time and container
                    // values fall to the default branch and throw.
                    return new ByteArrayContent(rpcType.GetAsBinaryData().Value);
                }
                default:
                    throw new Exception(String.Format("Unsoported RpcType({0}) in current protocol", rpcType.TypeId));
            }
        }
    }
}
