/*
 * Decorates another serializer. The child builds the request first, then this class wraps the
 * child's body in CompressedContent with the "gzip" coding name. The constructor rejects a gzip or
 * deflate serializer as the direct child.
 */
using System;
using System.Net.Http;
using QuaraVan.Rpc.Types;

namespace QuaraVan.Serializers
{
    public class GzipDataSerializer : IRpcSerializer
    {
        private readonly IRpcSerializer m_ChildSerializer;


        public GzipDataSerializer(IRpcSerializer childSerializer)
        {
            if (childSerializer == null)
                throw new ArgumentNullException(nameof(childSerializer));

            if (childSerializer is GzipDataSerializer)
                throw new InvalidOperationException("Cannot use GzipDataSerializer inside GzipDataSerializer.");

            if (childSerializer is DeflateDataSerializer)
                throw new InvalidOperationException("Cannot use DeflateDataSerializer inside GzipDataSerializer.");

            m_ChildSerializer = childSerializer;
        }


        public HttpRequestMessage Serialize(string url, HttpMethod httpMethod, RpcCall rpcCall)
        {
            var result = m_ChildSerializer.Serialize(url, httpMethod, rpcCall);

            // Requests without a body, such as those from serializers that put everything in the
            // URL, are returned unchanged.
            if (result.Content != null)
            {
                result.Content = new CompressedContent(result.Content, "gzip");
            }

            return result;
        }
    }
}
