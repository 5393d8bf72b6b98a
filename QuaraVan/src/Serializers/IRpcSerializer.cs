/*
 * Contract that builds an HTTP request from an RPC call and URL.
 */
using System.Net.Http;

using QuaraVan.Rpc.Types;

namespace QuaraVan.Serializers
{
    public interface IRpcSerializer
    {
        HttpRequestMessage Serialize(string url, HttpMethod httpMethod, RpcCall rpcCall);
    }
}
