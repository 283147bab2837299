using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;

namespace Telrario.TeamServer.RestEase
{
    /// <summary>
    /// Automatically manages applying gzip compression for the content of a body
    /// if the body length is greater than 3072 bytes.
    /// </summary>
    public class DynamicGzipRequestHandler : DelegatingHandler
    {
        /// <summary>
        /// Bodies of 3072 bytes or less go out unchanged; 3073 bytes and up are compressed.
        /// </summary>
        private const int CompressionLimitBytes = 3072; // 4k (page) - TLS overhead (1024 bytes)

        [PreJit]
        public static void PreJit()
        {
            // Exercises the GZipStream and StreamContent paths once, ahead of the first real
            // request.
            MemoryStream memoryStream = new MemoryStream();
            using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionLevel.Fastest, true))
            {
                var content = new StreamContent((Stream)memoryStream);
            }
        }

        public DynamicGzipRequestHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
            InnerHandler = innerHandler;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            /* Note that this delegating handler is allowed to raise exceptions. */

            if (request.Content != null)
            {
                var contentStream = await request.Content.ReadAsStreamAsync();
                // Length requires a seekable stream; a stream that cannot report it throws here,
                // and this handler lets that propagate.
                if (contentStream.Length > CompressionLimitBytes)
                {
                    var compressedStream = new MemoryStream();
                    // leaveOpen is true so disposing the gzip stream flushes the gzip footer
                    // without closing the buffer that becomes the new body.
                    using (var compressStream = new GZipStream(compressedStream, CompressionLevel.Fastest, true))
                    {
                        await contentStream.CopyToAsync(compressStream);
                    }
                    // Rewinds so StreamContent sends the compressed bytes from the start instead
                    // of an empty body.
                    compressedStream.Seek(0, SeekOrigin.Begin);
                    // Capture the old content, disposed once replaced
                    using (var oldContent = request.Content)
                    {
                        // Replace the old content
                        request.Content = new StreamContent(compressedStream);

                        // Copy old headers (except Content-Length headers) to the new content
                        foreach (var header in oldContent.Headers)
                        {
                            // The old Content-Length describes the uncompressed size; copying it
                            // would mismatch the compressed body.
                            if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                            {
                                request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                            }
                        }

                        // Add encoding headers when gzip is used
                        request.Content.Headers.Add("X-Telrario-Encoding", "gzip");
                        // Both the custom header and the standard Content-Encoding mark the body
                        // as gzip.
                        request.Content.Headers.ContentEncoding.Add("gzip");

                        // Dispose the original content stream
                        contentStream.Dispose();
                    }
                }
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
