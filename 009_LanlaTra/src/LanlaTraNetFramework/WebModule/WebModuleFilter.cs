/*
 * Wraps the response output stream: every write goes on to the wrapped stream, and up to 78000
 * bytes are also copied into an in-memory buffer. Position, Seek and SetLength are applied to both
 * streams to keep the copy aligned. Close closes the wrapped stream, takes the buffered bytes,
 * closes the buffer and hands the bytes to the callback inside a scope for the assess context.
 * Dispose releases both streams.
 */
using System;
using System.IO;
using LanlaTra.AspNet.Framework.Pipeline.ResponseCapture;
using LanlaTra.Product.Assess;

namespace LanlaTraNetFramework.WebModule
{
    public class WebModuleFilter : Stream
    {
        /// <summary>
        /// Cap on captured bytes; output beyond it is still written through but not kept.
        /// </summary>
        private const int ResponseCacheSize = 78000;
        private readonly Action<byte[]> _setResponseBody;
        private readonly IPropagatorScope _assessContext;
        private Stream _filter;
        private MemoryStreamWrapper _responseWrapper;
        private bool _disposed;

        public override bool CanRead => _filter.CanRead;

        public override bool CanSeek => _filter.CanSeek;

        public override bool CanWrite => _filter.CanWrite;

        public override long Length => _filter.Length;

        public override long Position
        {
            get => _filter.Position;
            set
            {
                _responseWrapper.Position = value;
                _filter.Position = value;
            }
        }

        public WebModuleFilter(Action<byte[]> setResponseBody, Stream currentFilter, IPropagatorScope assessContext)
        {
            _setResponseBody = setResponseBody;
            _filter = currentFilter;
            _assessContext = assessContext;
            _responseWrapper = new MemoryStreamWrapper();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _filter.Write(buffer, offset, count);
            // The write-through comes first, so capture limits never change the real output.
            // Capture stops once the buffer is null (after Dispose), reports it is not open, or is
            // full.
            if (_responseWrapper == null || !_responseWrapper.IsOpen() || _responseWrapper.Length >= ResponseCacheSize)
            {
                return;
            }

            if (_responseWrapper.Position + count > ResponseCacheSize)
            {
                // Trims the last chunk to fit: at position 77000, a 2000-byte write keeps only its
                // first 1000 bytes.
                count = ResponseCacheSize - (int)_responseWrapper.Position;
            }

            _responseWrapper.Write(buffer, offset, count);
        }

        public override void Close()
        {
            using (var scope = new ScopeHelper(_assessContext))
            {
                _filter?.Close();
                byte[] response = null;
                if (_responseWrapper != null)
                {
                    response = _responseWrapper.ToArray();
                    _responseWrapper.Close();
                }
                // Called with null if Dispose has already released the buffer.
                _setResponseBody(response);
            }
        }

        internal byte[] GetResponse()
        {
            return _responseWrapper.ToArray();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _filter.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            _responseWrapper.Seek(offset, origin);
            return _filter.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _responseWrapper.SetLength(value);
            _filter.SetLength(value);
        }

        public override void Flush()
        {
            _filter.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            // Base disposal runs before the guard, so it runs on every call; the flag keeps a
            // repeated managed dispose from touching the streams again.
            base.Dispose(disposing);

            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_filter != null)
                {
                    _filter.Dispose();
                    _filter = null;
                }
                if (_responseWrapper != null)
                {
                    _responseWrapper.Dispose();
                    _responseWrapper = null;
                }
                _disposed = true;
            }
        }
    }
}
