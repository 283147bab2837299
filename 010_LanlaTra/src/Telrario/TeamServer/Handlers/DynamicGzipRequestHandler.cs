/*
 * Gzip-compresses outgoing request bodies larger than a fixed limit before passing the request
 * down the handler chain. SendAsync reads the current content as a stream and copies it through a
 * GZipStream into a pooled memory stream. It then swaps that stream in as the new content, copying
 * the old headers and adding gzip markers, and disposes the old content. Requests with no content,
 * or with bodies at or under the limit, go through unchanged.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using Microsoft.IO;

namespace Telrario.TeamServer.Handlers
{
    public class DynamicGzipRequestHandler : DelegatingHandler
    {
        private static readonly RecyclableMemoryStreamManager StreamManager = new RecyclableMemoryStreamManager();
        /// <summary>
        /// A 3072-byte body is sent as is; a 3073-byte body is compressed.
        /// </summary>
        private const int CompressionLimitBytes = 3072;
        
        public DynamicGzipRequestHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
            InnerHandler = innerHandler;
        }

        [PreJit]
        public static void PreJit()
        {
            var stream = new RecyclableMemoryStream(StreamManager);
            using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, true)) 
            {
                using (var sc = new StreamContent(stream)) { }
            }
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Content != null)
            {
                Stream stream = await request.Content.ReadAsStreamAsync();
                // Should only compress when the request size is greater than a statically defined limit
                if (stream.Length > CompressionLimitBytes)
                {
                    RecyclableMemoryStream compressedStream = new RecyclableMemoryStream(StreamManager); 
                    // leaveOpen is true so that disposing the gzip stream flushes its final block
                    // without closing compressedStream, which is still to be sent.
                    using (GZipStream gzip = new GZipStream(compressedStream, CompressionLevel.Fastest, true)) 
                    using (stream)
                    {
                        await stream.CopyToAsync(gzip);
                    }

                    // reset stream back to zero before sending new content
                    compressedStream.Seek(0, SeekOrigin.Begin);
                    var oldContent = request.Content;
                    try
                    {
                        request.Content = new StreamContent(compressedStream);

                        // copy headers
                        foreach (var header in oldContent.Headers)
                        {
                            // content length is explicitly set by the new content 
                            // as per https://github.com/dotnet/runtime/blob/master/src/libraries/System.Net.Http/src/System/Net/Http/StreamContent.cs#L23
                            if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                            {
                                // Copying the headers keeps values such as Content-Type.
                                // Content-Length is skipped because the old length would describe
                                // the uncompressed body.
                                request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                            }
                        }

                        // This runs after the header copy, so any Content-Encoding value already
                        // on the old content comes first and gzip is appended to it.
                        request.Content.Headers.ContentEncoding.Add("gzip");
                        request.Content.Headers.Add("X-Telrario-Encoding", "gzip");
                    }
                    finally
                    {
                        oldContent?.Dispose();
                    }
                }
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
