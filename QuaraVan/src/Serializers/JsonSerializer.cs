/*
 * Turns an RpcCall into an HTTP request. The URL is the base URL plus the method name, and the
 * body, when the call has parameters, is the JSON form of the first parameter. The RPC value tree
 * is walked recursively with Json.NET's JsonTextWriter: scalars map to JSON values, arrays to JSON
 * arrays and structs to JSON objects. Call, response, fault and attributed values are rejected
 * with an exception.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using QuaraVan.Rpc.Types;

namespace QuaraVan.Serializers
{
    public class JsonSerializer : IRpcSerializer
    {
        public static JsonSerializer Instance = new JsonSerializer();

        public HttpRequestMessage Serialize(string url, HttpMethod httpMethod, RpcCall rpcCall)
        {
            var resultUrl = url + rpcCall.MethodName;
            var requestMessage = new HttpRequestMessage(httpMethod, resultUrl);

            // With no parameters the request has no content at all, rather than an empty JSON
            // document.
            if (rpcCall.Parameters.Count > 0)
            {
                string jsonResult;
                using (var writer = new StringWriter(new StringBuilder()))
                {
                    var jsonWriter = new JsonTextWriter(writer);

                    // Only the first parameter becomes the body; any further parameters are not
                    // written.
                    SerializeRpcType(rpcCall.Parameters[0], jsonWriter);

                    jsonResult = writer.ToString();
                    jsonWriter.Close();
                }
                requestMessage.Content = new StringContent(jsonResult, Encoding.UTF8, "application/json");
            }

            return requestMessage;
        }

        private void SerializeRpcType(RpcType value, JsonWriter jw)
        {
            // A null value writes nothing; inside an array, that leaves the element out.
            if (value == null)
                return;

            switch (value.TypeId)
            {
                case RpcTypeId.E_BOOLEAN:
                    jw.WriteValue(value.GetAsBool().Value);
                    break;

                case RpcTypeId.E_DOUBLE:
                    jw.WriteValue(value.GetAsDouble().Value);
                    break;

                case RpcTypeId.E_LONG:
                    jw.WriteValue(value.GetAsLong().Value);
                    break;

                case RpcTypeId.E_STRING:
                    jw.WriteValue(value.GetAsString().Value);
                    break;

                // Json.NET writes a byte array as a Base64 string.
                case RpcTypeId.E_BINARY_DATA:
                    jw.WriteValue(value.GetAsBinaryData().Value);
                    break;

                // Json.NET formats DateTime according to its writer settings, which default to ISO
                // 8601.
                case RpcTypeId.E_DATETIME:
                    jw.WriteValue(value.GetAsDateTime().Value);
                    break;

                case RpcTypeId.E_NULL:
                    jw.WriteNull();
                    break;

                case RpcTypeId.E_ARRAY:
                    SerializeRpcArray(value.GetAsArray(), jw);
                    break;

                case RpcTypeId.E_STRUCT:
                    SerializeRpcStruct(value.GetAsStruct(), jw);
                    break;

                // These kinds have no JSON mapping here and throw ArgumentException. Ids outside
                // the known set fall to the default branch instead.
                case RpcTypeId.E_UNKNOWN:
                case RpcTypeId.E_METHOD_CALL:
                case RpcTypeId.E_METHOD_RESPONSE:
                case RpcTypeId.E_METHOD_FAULT:
                case RpcTypeId.E_ATTRIBUTED_VALUE:
                    throw new ArgumentException(String.Format("Unsupported value.TypeId in JsonSerializer: {0}", value.TypeId));

                default:
                    throw new ArgumentOutOfRangeException(String.Format("Unknown value.TypeId in JsonSerializer: {0}", value.TypeId));
            }
        }


        private void SerializeRpcArray(RpcArray ra, JsonWriter jw)
        {
            jw.WriteStartArray();
            foreach (RpcType value in ra)
            {
                SerializeRpcType(value, jw);
            }
            jw.WriteEndArray();
        }

        /// <summary>
        /// Each struct member becomes a property named by its key, written in the struct's
        /// enumeration order.
        /// </summary>
        private void SerializeRpcStruct(RpcStruct rs, JsonWriter jw)
        {
            jw.WriteStartObject();
            foreach (var v in rs)
            {
                jw.WritePropertyName(v.Key);
                SerializeRpcType(v.Value, jw);
            }
            jw.WriteEndObject();
        }
    }
}
