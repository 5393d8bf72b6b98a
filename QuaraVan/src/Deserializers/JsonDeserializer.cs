/*
 * Converts a JSON response body into the RpcType value tree using a Newtonsoft.Json token reader.
 * DeserializeAsync reads the whole body as text and moves to the first token. ParseType maps that
 * token to a value and passes arrays and objects to ParseArray and ParseObject, which call back
 * into ParseType for each nested value. Each parse step leaves the reader on the last token of the
 * value it consumed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Net.Http.Headers;

using Newtonsoft.Json;

using QuaraVan.Rpc.Types;

namespace QuaraVan.Deserializers
{
    public class JsonDeserializer : IRpcDeserializer
    {
        public static JsonDeserializer Instance = new JsonDeserializer();

        /// <summary>
        /// Virtual, so a subclass can request another media type.
        /// </summary>
        public virtual void SetupAcceptHeaders(HttpRequestHeaders httpHeaders)
        {
            httpHeaders.Accept.Clear();
            httpHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task<RpcType> DeserializeAsync(HttpResponseMessage httpResponse)
        {
            String json = await httpResponse.Content.ReadAsStringAsync();

            using (JsonTextReader jr = new JsonTextReader(new StringReader(json)))
            {
                RpcType rpcValue = null;

                // An empty or whitespace-only body has no token and yields null, not RpcNull.
                if (jr.Read())
                    rpcValue = ParseType(jr);

                return rpcValue;
            }
        }

        private RpcType ParseType(JsonTextReader jr)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();

            // Skips comment tokens before the value; input that ends inside comments leaves a
            // Comment token, which reaches the default case and throws.
            do
            {
            }
            while ((jr.TokenType == JsonToken.Comment) && jr.Read());

            switch (jr.TokenType)
            {
                case JsonToken.Boolean:
                    return new RpcBool((bool)jr.Value);
                case JsonToken.Float:
                    return new RpcDouble((double)jr.Value);
                case JsonToken.Integer:
                    return new RpcLong((long)jr.Value);
                case JsonToken.String:
                    return new RpcString((string)jr.Value);
                case JsonToken.Bytes:
                    return new RpcBinaryData((byte[])jr.Value);
                // With the reader's default settings, date-like strings arrive as Date tokens and
                // become RpcDateTime rather than RpcString.
                case JsonToken.Date:
                    return new RpcDateTime((DateTime)jr.Value);
                case JsonToken.Null:
                    return new RpcNull();
                case JsonToken.StartArray:
                    return ParseArray(jr);
                case JsonToken.StartObject:
                    return ParseObject(jr);
                default:
                    throw new Exception(String.Format("Unexpected json token type = {0}", jr.TokenType));
            }
        }

        private RpcType ParseArray(JsonTextReader jr)
        {
            RpcArray array = new RpcArray();
            // Moves past StartArray; an empty array lands straight on EndArray and skips the loop.
            jr.Read();
            while (jr.TokenType != JsonToken.EndArray)
            {
                array.Add(ParseType(jr));
                jr.Read();
            }
            return array;
        }

        private RpcType ParseObject(JsonTextReader jr)
        {
            RpcStruct structData = new RpcStruct();
            // Only PropertyName tokens start a member; comments between members are passed over.
            while (jr.Read() && (jr.TokenType != JsonToken.EndObject))
            {
                if ((jr.TokenType != JsonToken.Comment) && (jr.TokenType == JsonToken.PropertyName))
                {                    
                    String propName = (String)jr.Value;
                    jr.Read();
                    RpcType type = ParseType(jr);
                    structData.AddMember(propName, type);
                }
            }
            return structData;
        }
    }
}
