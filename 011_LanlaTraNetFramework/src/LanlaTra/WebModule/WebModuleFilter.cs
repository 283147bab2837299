/*
 * Wraps the response output stream so everything written still reaches the previous filter while
 * up to 78000 bytes are copied into memory. Reads, length and capability flags come from the
 * wrapped stream, while position, seek and length changes are applied to both streams so the copy
 * follows the same offsets. Close closes the wrapped stream and passes the copy to the callback
 * given at construction; GetCapturedBody returns the copy without closing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using LanlaTra.Findings;
using LanlaTra.Model;
using DryIoc;

namespace LanlaTra.WebModule
{
    public class WebModuleFilter : Stream
    {
        private const int MAX_RESPONSE_SIZE = 78000;
        private Action<byte[]> _setResponseBodyCallback;
        private Stream _initialResponseStream;
        public MemoryStreamWrapper _telrarioResponse;
        private bool _disposed;
        
        public WebModuleFilter(Action<byte[]> setResponseBody, Stream currentFilter)
        {
            _setResponseBodyCallback = setResponseBody;
            _initialResponseStream = currentFilter;
            _telrarioResponse = new MemoryStreamWrapper();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The wrapped stream always receives the full buffer before the copy is trimmed, so
            // capping never shortens real output.
            _initialResponseStream.Write(buffer, offset, count);

            if (_telrarioResponse != null && _telrarioResponse.IsOpen() && _telrarioResponse.Length < MAX_RESPONSE_SIZE)
            {
                // A write crossing the limit is cut to fit; e.g. at position 77990 a 20-byte write
                // copies only 10 bytes, and once the copy reaches 78000 bytes later writes are not
                // copied.
                if ((_telrarioResponse.Position + count) > MAX_RESPONSE_SIZE)
                {
                    count = MAX_RESPONSE_SIZE - ((int)_telrarioResponse.Position);
                }

                _telrarioResponse.Write(buffer, offset, count);
            }
        }

        public override void Close()
        {
            using (new ScopeHelper (DependencyInjection.Container.Resolve<IAssessContext>()))
            {
                if (_initialResponseStream != null)
                {
                    _initialResponseStream.Close();
                }

                // The callback gets null if the copy is already gone, e.g. after Dispose.
                byte[] captured = null;
                if (_telrarioResponse != null)
                {
                    captured = _telrarioResponse.ToArray();
                    _telrarioResponse.Close();
                }

                _setResponseBodyCallback(captured);
            }
        }

        /// <summary>
        /// Called from PreSendContent when the filter has not closed yet; it snapshots the bytes
        /// without closing the copy.
        /// </summary>
        internal byte[] GetCapturedBody()
        {
            return _telrarioResponse.ToArray();
        }

        public override bool CanRead => _initialResponseStream.CanRead;
        public override bool CanSeek => _initialResponseStream.CanSeek;
        public override bool CanWrite => _initialResponseStream.CanWrite;

        public override void Flush()
        {
            _initialResponseStream.Flush();
        }

        public override long Length => _initialResponseStream.Length;

        public override long Position
        {
            get => _initialResponseStream.Position;
            set
            {
                _telrarioResponse.Position = value;
                _initialResponseStream.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _initialResponseStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            _telrarioResponse.Seek(offset, origin);
            return _initialResponseStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _telrarioResponse.SetLength(value);
            _initialResponseStream.SetLength(value);
        }

        protected override void Dispose(bool disposing)
        {
            // The _disposed guard makes repeated disposal a no-op; both streams are disposed and
            // cleared only on the first call with disposing true.
            base.Dispose(disposing);

            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_initialResponseStream != null)
                {
                    _initialResponseStream.Dispose();
                    _initialResponseStream = null;
                }

                if (_telrarioResponse != null)
                {
                    _telrarioResponse.Dispose();
                    _telrarioResponse = null;
                }

                _disposed = true;
            }
        }
   }
}
