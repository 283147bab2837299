/*
 * Gzip-compresses outgoing HTTP request bodies larger than 3072 bytes before passing the request
 * to the inner handler. Smaller bodies, and requests with no content, go through unchanged. When
 * compression happens, the original content is replaced by a pooled memory stream holding the gzip
 * data. Its headers are carried over, except Content-Length, and the request is marked with gzip
 * encoding headers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using Microsoft.IO;

namespace Telrario.TeamServer.Handlers
{
    public class DynamicGzipRequestHandler : DelegatingHandler
    {
        /// <summary>
        /// Strict threshold: a 3072-byte body is sent as is, while a 3073-byte body is compressed.
        /// </summary>
        private const int CompressionLimitBytes = 3072;

        private static readonly RecyclableMemoryStreamManager StreamManager = new();

        public DynamicGzipRequestHandler(HttpMessageHandler? innerHandler) : base(innerHandler)
        {
            // init inner handler required by delegating handler construction
            InnerHandler = innerHandler;
        }

        [PreJit]
        public static void PreJit()
        {
            // Builds and disposes the same stream types SendAsync uses, without sending anything.
            var rms = new RecyclableMemoryStream(StreamManager);
            using GZipStream gzipStream = new(rms, CompressionLevel.Fastest, true);
            using var content = new StreamContent(rms);
        }
        
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                                                     CancellationToken  cancellationToken)
        {
            if (request.Content != null)
            {
                Stream stream = await request.Content.ReadAsStreamAsync();
                if (stream.Length > CompressionLimitBytes)
                {
                    var rms      = new RecyclableMemoryStream(StreamManager);
                    // leaveOpen is true so that disposing the gzip stream writes the gzip footer
                    // without closing rms. The block must end before the Seek, or the compressed
                    // data would be incomplete.
                    using (var gzip = new GZipStream(rms, CompressionLevel.Fastest, true))
                    using (stream)
                    {
                        await stream.CopyToAsync(gzip);
                    }
                    // Rewinds so the new StreamContent reads the compressed bytes from the start
                    // rather than from the end.
                    rms.Seek(0, SeekOrigin.Begin);

                    using HttpContent oldContent = request.Content;
                    request.Content = new StreamContent(rms);

                    // Carries headers such as Content-Type over to the new content before the old
                    // content is disposed at the end of the block.
                    foreach (var header in oldContent.Headers)
                        // HttpClient takes care of fixing Content-Length, so don't modify it manually
                        if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                            request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    request.Content.Headers.ContentEncoding.Add("gzip");
                    // The compression is marked twice: by the standard Content-Encoding and by
                    // this custom header.
                    request.Content.Headers.Add("X-Telrario-Encoding", "gzip");
                    // rms has been added as the Content, no need to Dispose it here
                }
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
