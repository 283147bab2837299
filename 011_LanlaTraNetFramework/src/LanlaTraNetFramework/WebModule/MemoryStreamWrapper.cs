/*
 * Wraps a MemoryStream so callers can keep calling it after the inner stream has been disposed
 * without an exception reaching them. Every member checks _memoryStreamClosed first, and an
 * ObjectDisposedException from the inner stream sets that flag. After that, reads return 0 or null
 * and writes, seeks and length changes do nothing. The flag is never reset, so once set the
 * wrapper stays inert.
 */
using System;
using System.IO;

namespace LanlaTraNetFramework.WebModule
{
    // Undocumented,  but this can be tricky to debug.  If you look at the HttpWorkerRequest, you will see
    //  partial buffers being submitted for writes, so you could see some optimization opportunities here
    //  that IHttpResponse might not hit.  One way to find this would be to register a callback here examining when
    //  the buffer is being flushed.
    public class MemoryStreamWrapper : IDisposable
    {
        private MemoryStream _stream;
        /// <summary>
        /// Set by Dispose or by the first ObjectDisposedException; CloseStream does not set it, so
        /// the next call that touches the closed stream sets it instead.
        /// </summary>
        private bool _memoryStreamClosed;

        public MemoryStreamWrapper()
        {
            _stream = new MemoryStream();
        }

        public bool IsOpen() => 
            !_memoryStreamClosed;

        public long Length
        {
            get
            {
                if (!_memoryStreamClosed)
                {
                    try
                    {
                        return _stream.Length;
                    }
                    catch (ObjectDisposedException)
                    {
                        _memoryStreamClosed = true;
                    }
                }
                // Zero is also the answer for a closed stream, so a caller cannot tell a closed
                // stream from an empty one by Length alone.
                return 0;
            }
        }

        public long Position
        {
            get
            {
                if (!_memoryStreamClosed)
                {
                    try
                    {
                        return _stream.Position;
                    }
                    catch (ObjectDisposedException)
                    {
                        _memoryStreamClosed = true;
                    }
                }
                return 0;
            }
            set
            {
                if (!_memoryStreamClosed)
                {
                    try
                    {
                        _stream.Position = value;
                    }
                    catch (ObjectDisposedException)
                    {
                        _memoryStreamClosed = true;
                    }
                }
            }
        }

        internal void SetStreamLength(long v)
        {
            if (!_memoryStreamClosed)
            {
                try
                {
                    _stream.SetLength(v);
                }
                catch (ObjectDisposedException)
                {
                    _memoryStreamClosed = true;
                }
            }
        }

        internal void SeekStream(long length, SeekOrigin scour)
        {
            if (!_memoryStreamClosed)
            {
                try
                {
                    _stream.Seek(length, scour);
                }
                catch (ObjectDisposedException)
                {
                    _memoryStreamClosed = true;
                }
            }
        }

        internal byte[] GetBytes()
        {
            if (!_memoryStreamClosed)
            {
                try
                {
                    // MemoryStream.ToArray still works after Close, so after CloseStream this can
                    // still return the written bytes; null comes back only once the flag is
                    // already set or on ObjectDisposedException.
                    return _stream.ToArray();
                }
                catch (ObjectDisposedException)
                {
                    _memoryStreamClosed = true;
                }
            }
            return null;
        }

        internal void CloseStream()
        {
            if (!_memoryStreamClosed)
            {
                try
                {
                    _stream.Close();
                }
                catch (ObjectDisposedException)
                {
                    _memoryStreamClosed = true;
                }
            }
        }

        internal void WriteBytes(byte[] buffer, int offset, int count)
        {
            if (!_memoryStreamClosed)
            {
                try
                {
                    _stream.Write(buffer, offset, count);
                }
                catch (ObjectDisposedException)
                {
                    _memoryStreamClosed = true;
                }
            }
        }

        // Idiomatic pattern used to null check dispose calls
        // See: https://www.codeproject.com/Articles/15360/Implementing-IDisposable-and-the-Dispose-Pattern-P
        public void Dispose()
        {
            Dispose(true);
            // The class has no finalizer, so this call only matters for a derived class that adds
            // one.
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so the inner stream is disposed at most once; the flag
            // is set even when disposing is false, in which case the stream itself is left
            // untouched.
            if (_memoryStreamClosed)
                return;
            if (disposing)
            {
                _stream?.Dispose();
            }
            _memoryStreamClosed = true;
        }

    }
}
