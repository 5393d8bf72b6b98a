/*
 * Sends the call's first parameter, which must be binary data, as the raw request body. The URL is
 * used exactly as given; the method name is not appended here.
 */
using System;
using System.Net.Http;
using QuaraVan.Rpc.Types;

namespace QuaraVan.Serializers
{
    public class RawDataSerializer : IRpcSerializer
    {
        public static RawDataSerializer Instance = new RawDataSerializer();

        public HttpRequestMessage Serialize(string url, HttpMethod httpMethod, RpcCall rpcCall)
        {
            var requestMessage = new HttpRequestMessage(httpMethod, url);

            if (rpcCall.Parameters.Count > 0)
            {
                // Any other type in first position throws. Further parameters are not sent, and a
                // call with no parameters yields a request with no body.
                if (rpcCall.Parameters[0].TypeId != RpcTypeId.E_BINARY_DATA)
                {
                    throw new Exception(String.Format("RawDataSerializer can serialize only {0}, got {1}.", typeof(RpcBinaryData), rpcCall.Parameters[0].GetType()));
                }

                var data = rpcCall.Parameters[0].GetAsBinaryData();

                requestMessage.Content = new ByteArrayContent(data.Value);
            }

            return requestMessage;
        }
    }
}
