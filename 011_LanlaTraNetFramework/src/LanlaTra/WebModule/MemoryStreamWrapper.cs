/*
 * Wraps a MemoryStream so callers never see ObjectDisposedException. Each member checks a disposed
 * flag first; if the inner stream turns out to be disposed anyway, the exception is caught and the
 * flag is set. From then on reads return 0 or null, and writes, seeks and resizes are silently
 * dropped.
 */
using System;
using IO = System.IO;

namespace LanlaTra.WebModule
{
    /// <summary>
    /// Wrapper around MemoryStream to avoid ObjectDisposedException
    /// </summary>
    public class MemoryStreamWrapper : IDisposable
    {
        private IO.MemoryStream _stream;
        /// <summary>
        /// Set by Dispose or by the first ObjectDisposedException caught. Once true it never
        /// resets, and every later call skips the inner stream.
        /// </summary>
        private bool _disposed;

        public MemoryStreamWrapper()
        {
            _stream = new IO.MemoryStream();
        }

        /// <summary>
        /// Reports only the flag, so after Close it can still return true until some later call
        /// hits the disposed stream.
        /// </summary>
        public bool IsOpen()
        {
            return !_disposed;
        }

        /// <summary>
        /// Length
        /// </summary>
        public long Length
        {
            get
            {
                if (!_disposed)
                    try
                    {
                        return _stream.Length;
                    }
                    catch (ObjectDisposedException)
                    {
                        _disposed = true;
                    }
                // Zero stands for both an empty stream and a disposed one, so callers cannot tell
                // them apart from Length alone.
                return 0;
            }
        }

        /// <summary>
        /// Position
        /// </summary>
        public long Position
        {
            get
            {
                if (!_disposed)
                    try
                    {
                        return _stream.Position;
                    }
                    catch (ObjectDisposedException)
                    {
                        _disposed = true;
                    }
                return 0;
            }
            set
            {
                if (!_disposed)
                    try
                    {
                        _stream.Position = value;
                    }
                    catch (ObjectDisposedException)
                    {
                        _disposed = true;
                    }
            }
        }

        /// <summary>
        /// Set Length
        /// </summary>
        /// <param name="value">value</param>
        internal void SetLength(long value)
        {
            if (!_disposed)
                try
                {
                    _stream.SetLength(value);
                }
                catch (ObjectDisposedException)
                {
                    _disposed = true;
                }
        }

        /// <summary>
        /// Seek
        /// </summary>
        /// <param name="offset">offset</param>
        /// <param name="origin">origin</param>
        internal void Seek(long offset, IO.SeekOrigin origin)
        {
            if (!_disposed)
                try
                {
                    _stream.Seek(offset, origin);
                }
                catch (ObjectDisposedException)
                {
                    _disposed = true;
                }
        }

        /// <summary>
        /// To Array
        /// </summary>
        internal byte[] ToArray()
        {
            if (!_disposed)
                try
                {
                    return _stream.ToArray();
                }
                catch (ObjectDisposedException)
                {
                    _disposed = true;
                }
            // Null, not an empty array, signals that the contents are gone; an empty open stream
            // returns a zero-length array.
            return null;
        }

        /// <summary>
        /// Close
        /// </summary>
        internal void Close()
        {
            // Closes the inner stream without setting the flag, so the flag flips only when a
            // later call catches the resulting ObjectDisposedException.
            if (!_disposed)
                try
                {
                    _stream.Close();
                }
                catch (ObjectDisposedException)
                {
                    _disposed = true;
                }
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="buffer">buffer</param>
        /// <param name="offset">offset</param>
        /// <param name="count">count</param>
        internal void Write(byte[] buffer, int offset, int count)
        {
            // Data written after disposal is discarded without error, so the stream may hold less
            // than was written.
            if (!_disposed)
                try
                {
                    _stream.Write(buffer, offset, count);
                }
                catch (ObjectDisposedException)
                {
                    _disposed = true;
                }
        }

        /// <summary>
        /// Dispose. Same thing as Close
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, making disposal idempotent.
            if (_disposed)
            {
                return;
            }

            // With disposing false nothing is released, but the flag is still set, so every member
            // stops touching the stream.
            if (disposing && _stream != null)
            {
                _stream.Dispose();
            }
            _disposed = true;
        }
    }
}
