/*
 * Wraps a response stream so that, for eligible responses, a CSRF script is written into the
 * output just before the first matching body-tag byte pattern found within a single Write call.
 * All other reads, seeks, flushes and writes go straight to the wrapped stream. The constructor
 * snapshots the status code, content type and derived encoding from the HttpResponse, so later
 * changes to the response are not seen. Write checks IsCsrfSupported, then
 * CsrfHelper.ShouldInjectCsrfScript, then asks the CsrfHelper for tag patterns and script bytes
 * built from the request's session token.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using System;
using System.IO;
using System.Text;
using System.Web;
using static DalteNo.Logs.Logging;

namespace LanlaTraNetFramework.WebModule
{
    public class CsrfFilter : Stream
    {
        private Stream _originalStream;
        private readonly RequestContext _requestContext;
        /// <summary>
        /// Captured once at construction; Write compares against this copy, not the live response
        /// status.
        /// </summary>
        private readonly int _statusCode;
        private readonly string _contentType;
        private readonly Encoding _encoding;
        private readonly CsrfHelper _csrfHelper;
        private readonly IAssessContext _assessContext;
        private bool _disposed;

        public override bool CanRead => _originalStream.CanRead;

        public override bool CanSeek => _originalStream.CanSeek;

        public override bool CanWrite => _originalStream.CanWrite;

        public override long Length => _originalStream.Length;

        public override long Position
        {
            get => _originalStream.Position;
            set => _originalStream.Position = value;
        }

        public CsrfFilter(Stream currentFilter, RequestContext requestContext, HttpResponse httpResponse, CsrfHelper csrfHelper, IAssessContext assessContext)
        {
            _originalStream = currentFilter;
            _requestContext = requestContext;
            _statusCode = httpResponse.StatusCode;
            _contentType = httpResponse.ContentType;
            _csrfHelper = csrfHelper;
            _assessContext = assessContext;

            // If the content type cannot be parsed, the exception is only logged and _encoding
            // stays null, which turns off injection in Write for the life of this filter.
            try
            {
                _encoding = RequestContextExtensions.GetEncodingFromContentType(_contentType);
            }
            catch (Exception e)
            {
                LogVerbose(() => $"{nameof(CsrfFilter)} - Error getting encoding from the response's content type: {e}");
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (IsCsrfSupported())
            {
                if (CsrfHelper.ShouldInjectCsrfScript(_requestContext, _statusCode, _contentType) && _encoding != null)
                {
                    var bodyTagBytes = _csrfHelper.GetBodyTagBytes(_encoding);

                    if (bodyTagBytes != null)
                    {
                        var content = buffer;
                        // Copies the written slice into its own array so the search and
                        // InsertBeforeIndex can work from index 0; for example offset 100 and
                        // count 50 give a fresh 50-byte array.
                        if (offset != 0 || count != buffer.Length)
                        {
                            content = new byte[count];
                            Buffer.BlockCopy(buffer, offset, content, 0, count);
                        }

                        // Patterns are tried in order and the first one found with a non-null
                        // script wins and returns; if none match, the loop ends and the unchanged
                        // bytes are written at the bottom.
                        foreach (var bodyTagByte in bodyTagBytes)
                        {
                            var index = ByteArrayUtil.Locate(content, bodyTagByte);

                            if (index != -1)
                            {
                                var csrfScriptBytes = _csrfHelper.GetCsrfScript(_encoding,
                                    _requestContext.CsrfContext.SessionToken);

                                if (csrfScriptBytes != null)
                                {
                                    InsertBeforeIndex(_originalStream, index, content, csrfScriptBytes);
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            _originalStream.Write(buffer, offset, count);
        }

        private bool IsCsrfSupported()
        {
            // Injection needs both a supported framework and a non-empty session token, since the
            // token is what gets passed to GetCsrfScript.
            if (!CsrfHelper.IsFrameworkSupported(_requestContext))
                return false;

            if (string.IsNullOrEmpty(_requestContext.CsrfContext.SessionToken))
                return false;

            return true;
        }

        /// <summary>
        /// Writes the bytes before index, then the script, then the rest; for a 10-byte buffer with
        /// a match at 4 that is bytes 0 to 3, the script, then bytes 4 to 9, so the script lands
        /// just before the matched pattern.
        /// </summary>
        private static void InsertBeforeIndex(Stream stream, int index, byte[] buffer, byte[] insertBytes)
        {
            stream.Write(buffer, 0, index);
            stream.Write(insertBytes, 0, insertBytes.Length);
            stream.Write(buffer, index, buffer.Length - index);
        }

        public override void Close()
        {
            // Closes the wrapped stream inside a ScopeHelper for the assess context captured at
            // construction.
            using (new ScopeHelper(_assessContext))
            {
                _originalStream?.Close();
            }
        }

        public override void Flush() =>
            _originalStream.Flush();

        public override int Read(byte[] buffer, int offset, int count) =>
            _originalStream.Read(buffer, offset, count);

        public override long Seek(long offset, SeekOrigin origin) =>
            _originalStream.Seek(offset, origin);

        public override void SetLength(long value) =>
            _originalStream.SetLength(value);

        // Idiomatic pattern used to null check dispose calls
        // See: https://www.codeproject.com/Articles/15360/Implementing-IDisposable-and-the-Dispose-Pattern-P
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The wrapped stream is disposed at most once and its reference cleared; _disposed is
            // set only on the disposing path.
            if (!_disposed)
            {
                if (disposing)
                {
                    _originalStream?.Dispose();
                    _originalStream = null;
                    _disposed = true;
                }
            }
        }
    }
}
