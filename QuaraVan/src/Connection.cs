/*
 * Sends one RPC over a single shared HttpClient and turns every outcome into an RpcCallResult
 * instead of throwing. RpcCallAsync packs its arguments into an RpcCallSetup and runs
 * RpcCallTaskAsync on the thread pool. That method asks the setup for a request, sends it, and
 * hands the response back to the setup for deserialization. Status codes are normalized on the
 * way: cancellation and client timeouts become 408, and a 2xx code is cleared to 0 when a later
 * step throws, so IsHttpStatusOk holds only for calls that got through every step.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuaraVan.Deserializers;
using QuaraVan.Rpc.Types;
using QuaraVan.Serializers;

namespace QuaraVan
{
    public static class Connection
    {
        public static HttpClient HttpClient { get; set; }

        /// <summary>
        /// Cookies are turned off on the handler, so the shared client stores none between calls.
        /// Compression is enabled only where the platform handler supports it. The 15-second
        /// timeout surfaces as a cancellation exception, which RpcCallTaskAsync maps to 408.
        /// </summary>
        static Connection()
        {
            var handler = new HttpClientHandler() { UseCookies = false };
            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            }
            HttpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        }

        /// <summary>
        /// Sends request and parses response to the RpcCall structure
        /// </summary>
        /// <param name="baseUrl">Request bese API url</param>
        /// <param name="httpMethod">Http method type</param>
        /// <param name="rpcCall">Rpc method call structure</param>
        /// <param name="serializer">Serializer to be used</param>
        /// <param name="deserializer">Deserializer to be used</param>
        /// <param name="authorizationProvider">Authorization provider</param>
        /// <param name="cancellationToken">Canceletion token source</param>
        /// <returns>Result of the method call</returns>
        public static async Task<RpcCallResult>
            RpcCallAsync(string baseUrl, HttpMethodType httpMethod, RpcCall rpcCall, IRpcSerializer serializer, IRpcDeserializer deserializer, IAuthorizationProvider authorizationProvider = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var setup = new RpcCallSetup(baseUrl, httpMethod, rpcCall, serializer, deserializer, authorizationProvider, cancellationToken);
            // If the token is already canceled, Task.Run does not start the work, and awaiting it
            // throws instead of returning a result.
            return await Task.Run(() => RpcCallTaskAsync(setup), cancellationToken);
        }

        private static async Task<RpcCallResult> RpcCallTaskAsync(RpcCallSetup setup)
        {
            int httpResult = 0;
            Exception ex = null;
            RpcType result = null;
            try
            {
                // Checked before the request is built, so an already canceled call skips
                // serialization.
                setup.CancelToken.ThrowIfCancellationRequested();

                using (HttpRequestMessage rm = setup.CreateHttpRequest())
                using (HttpResponseMessage response = await HttpClient.SendAsync(rm, setup.CancelToken))
                {
                    httpResult = (int) response.StatusCode;
                    // The body is deserialized whatever the status, so a non-2xx response still
                    // carries its parsed payload out through the final return below.
                    result = await setup.ProcessResultAsync(response);
                    if (response.IsSuccessStatusCode)
                    {
                        return new RpcCallResult(httpResult, null, setup.CancelToken.IsCancellationRequested, result);
                    }

                    // A failed response that has no headers is reported as 408 instead of its own
                    // code.
                    if (response.Headers == null || !response.Headers.Any())
                    {
                        httpResult = 408; // timeout
                    }
                }
            }
            catch (OperationCanceledException opEx)
            {
                ex = opEx;
                httpResult = 408; // timeout
            }
            catch (Exception otherEx)
            {
                ex = otherEx;
                // Example: a 200 response whose body fails to deserialize leaves httpResult at 200
                // here, and it is reset to 0 so the result is not taken as a success; non-2xx
                // codes are kept.
                if (httpResult >= 200 && httpResult <= 299)
                {
                    httpResult = 0; 
                }
            }

            return new RpcCallResult(httpResult, ex, setup.CancelToken.IsCancellationRequested, result);
        }
    }
}
