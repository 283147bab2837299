using System;
using System.IO;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;

namespace LanlaTra.AspNet.Framework.Pipeline.ResponseCapture
{
    /// <summary>
    /// Captures the response body
    /// It is meant to be a one time use only.
    /// </summary>
    public class ResponseCaptureFilter : Stream, IResponseCaptureFilter
    {
        /// <summary>
        /// Upper bound in bytes on the copied body; anything past it is still sent to the client
        /// but not kept.
        /// </summary>
        private const int _maxResponseSize = 78_000;

        // callback to set captured response body
        private readonly Action<byte[]> _setResponseBodyCallback;

        // initial response stream used to write to
        private Stream _initialResponseStream;

        // scope helper used while closing the stream
        private readonly IAssessScopeHelper _assessScopeHelper;

        // memory stream that captures the response.
        private MemoryStreamWrapper _telrarioResponse;
        private bool _disposed;

        /// <summary>
        /// Capabilities and length mirror the wrapped stream; once Dispose has nulled it, all of
        /// them report false or 0.
        /// </summary>
        public override bool CanRead => _initialResponseStream?.CanRead == true;
        public override bool CanSeek => _initialResponseStream?.CanSeek == true;
        public override bool CanWrite => _initialResponseStream?.CanWrite == true;
        public override long Length => _initialResponseStream?.Length ?? 0;
        public override long Position
        {
            get => _initialResponseStream?.Position ?? 0;
            set
            {
                // The copy and the real stream are moved together so that later writes land at
                // matching offsets in both.
                if (_telrarioResponse != null)
                {
                    _telrarioResponse.Position = value;
                }

                if (_initialResponseStream != null)
                {
                    _initialResponseStream.Position = value;
                }
            }
        }

        public ResponseCaptureFilter(Action<byte[]> setResponseBody, Stream currentFilter, IAssessScopeHelper assessScopeHelper)
        {
            _setResponseBodyCallback = setResponseBody;
            _initialResponseStream = currentFilter;
            _telrarioResponse = new MemoryStreamWrapper();
            _assessScopeHelper = assessScopeHelper;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_initialResponseStream == null)
            {
                return;
            }

            // writes to the actual response stream, which will be sent back to the client
            _initialResponseStream.Write(buffer, offset, count);

            // we can reach this point in the flow if the beginning of the response was sent
            // back to the client already, but we stop saving the response body after we go
            // past the max response size
            if (_telrarioResponse == null || !_telrarioResponse.IsOpen())
            {
                return;
            }

            // Checked first so the subtraction below never yields a negative count.
            if (_telrarioResponse.Length >= _maxResponseSize)
            {
                // do nothing if we are at or over the size limit
                return;
            }

            // Example: with Position 77,000 and count 4,096 only 1,000 bytes are copied. The cast
            // is safe because Position stays at or under 78,000 through writes.
            if ((int)_telrarioResponse.Position + count > _maxResponseSize)
            {
                // set count to the leftover buffer capacity if the full count will exceed the buffer
                // NOTE: position must be cast to an int to do the arithmetic
                // NOTE: this will not exceed the size of the int
                count = (_maxResponseSize - (int)_telrarioResponse.Position);
            }

            _telrarioResponse.Write(buffer, offset, count);
        }

        public override void Close()
        {
            using (_assessScopeHelper.StartScope(true))
            {
                // The client stream is closed before the copy is read, and the callback always
                // runs, receiving null if the copy is already gone.
                _initialResponseStream?.Close();

                byte[] bytes = null;
                if (_telrarioResponse != null)
                {
                    // ToArray is taken before Close so the captured bytes can still be read.
                    bytes = _telrarioResponse.ToArray();
                    _telrarioResponse.Close();
                }

                _setResponseBodyCallback(bytes);
            }
        }

        /// <summary>
        /// For WCF use only.
        /// Returns captured response body buffer.
        /// </summary>
        public byte[] GetCapturedBody()
        {
            // Never returns null; after dispose or with nothing captured this gives an empty
            // array.
            var result = _telrarioResponse?.ToArray();
            if (result == null)
            {
                result = Array.Empty<byte>();
            }
            return result;
        }

        #region Stream overrides

        public override int Read(byte[] buffer, int offset, int count) => _initialResponseStream?.Read(buffer, offset, count) ?? 0;

        /// <summary>
        /// Sets the current position within the stream.
        /// </summary>
        /// <returns>The current position within the stream.</returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            // seeks to original position for capture
            _telrarioResponse?.Seek(offset, origin);

            // seeks to original position
            return _initialResponseStream?.Seek(offset, origin) ?? 0;
        }

        /// <summary>
        /// Sets the length of the stream
        /// </summary>
        /// <param name="value">value is the desired length of the current stream in bytes. </param>
        public override void SetLength(long value)
        {
            // Truncating or extending the copy as well keeps the size limit check in Write
            // consistent with the real stream.
            _telrarioResponse?.SetLength(value);
            _initialResponseStream?.SetLength(value);
        }

        /// <summary>
        /// Flushes the original response stream in it's original position.
        /// </summary>
        public override void Flush() => _initialResponseStream?.Flush();

        protected override void Dispose(bool disposing)
        {
            // The base runs on every call, but only the first disposing call releases the two
            // streams and sets the flag.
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
                if (_telrarioResponse is object)
                {
                    _telrarioResponse.Dispose();
                    _telrarioResponse = null;
                }

                _disposed = true;
            }
        }

        #endregion
    }
}
