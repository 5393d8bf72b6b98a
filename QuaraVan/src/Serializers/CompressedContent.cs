/*
 * Wraps another HttpContent so that its bytes go out through a gzip or deflate compressor, while
 * the request keeps the wrapped content's headers plus a Content-Encoding entry. The constructor
 * copies the headers once. SerializeToStreamAsync then pipes the wrapped content through a
 * compressor that leaves the transport stream open.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuaraVan.Serializers
{
    /// <summary>
    /// Sends the wrapped content compressed with gzip or deflate, as the encoding name says, with
    /// the wrapped content's headers and the name added to Content-Encoding.
    /// </summary>
    public class CompressedContent : HttpContent
    {
        private readonly HttpContent originalContent;
        private readonly string encodingType;

        public CompressedContent(HttpContent content, string encodingType)
        {
            originalContent = content;
            this.encodingType = encodingType;

            foreach (var header in originalContent.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            Headers.ContentEncoding.Add(this.encodingType);
        }

        /// <summary>
        /// The compressed size is only known after writing, so no length is reported and no
        /// Content-Length is computed in advance.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            return false;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // Any encoding name other than "gzip" selects deflate. The true argument leaves the
            // target stream open for the HTTP stack to finish.
            Stream compressedStream = encodingType == "gzip"
                ? (Stream) new GZipStream(stream, CompressionMode.Compress, true)
                : new DeflateStream(stream, CompressionMode.Compress, true);

            // Disposing the compressor writes its final block and trailer; without it the sent
            // body would be incomplete.
            using (compressedStream)
            {
                await originalContent.CopyToAsync(compressedStream);
            }
        }
    }
}
