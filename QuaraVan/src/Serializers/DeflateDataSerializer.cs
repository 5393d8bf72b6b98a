/*
 * Wraps another serializer and deflate-compresses the body it produces; a request without content
 * is returned unchanged. The constructor refuses a null child and any Gzip or Deflate child, so
 * these compressing wrappers cannot be nested directly inside one another.
 */
using System;
using System.Net.Http;
using QuaraVan.Rpc.Types;

namespace QuaraVan.Serializers
{
    public class DeflateDataSerializer : IRpcSerializer
    {
        private readonly IRpcSerializer childSerializer;

        public DeflateDataSerializer(IRpcSerializer childSerializer)
        {
            if (childSerializer == null)
            {
                throw new ArgumentNullException(nameof(childSerializer));
            }

            if (childSerializer is GzipDataSerializer)
            {
                throw new InvalidOperationException("Cannot use GzipDataSerializer inside DeflateDataSerializer.");
            }

            if (childSerializer is DeflateDataSerializer)
            {
                throw new InvalidOperationException("Cannot use DeflateDataSerializer inside DeflateDataSerializer.");
            }

            this.childSerializer = childSerializer;
        }

        public HttpRequestMessage Serialize(string url, HttpMethod httpMethod, RpcCall rpcCall)
        {
            var rm = childSerializer.Serialize(url, httpMethod, rpcCall);
            if (rm.Content != null)
            {
                rm.Content = new CompressedContent(rm.Content, "deflate");
            }

            return rm;
        }
    }
}
