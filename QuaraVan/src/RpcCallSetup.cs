/*
 * Carries every argument of one RPC call and turns it into an HTTP request, then turns the
 * response back into a result. Connection calls CreateHttpRequest first; after the response
 * arrives it calls ProcessResultAsync, which gives the optional authorization provider the
 * response before deserializing the body. The request object returned is owned and disposed by the
 * caller.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuaraVan.Deserializers;
using QuaraVan.Rpc.Types;
using QuaraVan.Serializers;

namespace QuaraVan
{
    internal class RpcCallSetup
    {
        /// <summary>
        /// Public so Connection can pass the token to SendAsync and read its state after the call.
        /// </summary>
        public CancellationToken CancelToken { get; }

        protected readonly string BaseUrl;
        protected readonly HttpMethodType Method;
        protected readonly RpcCall RpcCall;
        protected readonly IRpcSerializer Serializer;
        protected readonly IRpcDeserializer Deserializer;
        protected readonly IAuthorizationProvider AuthorizationProvider;

        internal RpcCallSetup(string baseUrl, HttpMethodType httpMethod, RpcCall rpcCall, IRpcSerializer serializer, IRpcDeserializer deserializer, IAuthorizationProvider authorizationProvider, CancellationToken cancelationToken)
        {
            BaseUrl = baseUrl;
            Method = httpMethod;
            RpcCall = rpcCall;
            Serializer = serializer;
            Deserializer = deserializer;
            AuthorizationProvider = authorizationProvider;
            CancelToken = cancelationToken;
        }

        /// <summary>
        /// The steps run in order: method mapping, serialization, Accept headers from the
        /// deserializer, then authorization, so the provider sees the complete request.
        /// </summary>
        internal HttpRequestMessage CreateHttpRequest()
        {
            HttpMethod hm;
            switch (Method)
            {
                case HttpMethodType.Get:
                    hm = HttpMethod.Get;
                    break;
                case HttpMethodType.Post:
                    hm = HttpMethod.Post;
                    break;
                case HttpMethodType.Put:
                    hm = HttpMethod.Put;
                    break;
                case HttpMethodType.Delete:
                    hm = HttpMethod.Delete;
                    break;
                // Any enum value other than the four listed throws, and Connection reports that as
                // an error with status 0.
                default:
                    throw new Exception("Unknown http method.");
            }

            //serialize
            HttpRequestMessage rm = Serializer.Serialize(BaseUrl, hm, RpcCall);

            //accept headers
            Deserializer.SetupAcceptHeaders(rm.Headers);

            //authorization
            AuthorizationProvider?.AuthorizeRequest(rm);

            return rm;
        }

        internal async Task<RpcType> ProcessResultAsync(HttpResponseMessage responseMessage)
        {
            // The provider is updated before deserializing and for every response, error statuses
            // included, so a body that fails to parse still refreshes its data.
            AuthorizationProvider?.UpdateAuthorizationData(responseMessage);
            return await Deserializer.DeserializeAsync(responseMessage);
        }
    }
}
