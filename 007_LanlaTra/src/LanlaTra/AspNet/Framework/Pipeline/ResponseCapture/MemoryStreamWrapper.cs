/*
 * Wraps a MemoryStream so that every operation becomes a silent no-op once the wrapper counts the
 * stream as disposed. Length and Position then return 0, ToArray returns null, and writes, seeks
 * and length changes are dropped. The flag is set by Dispose or by the first
 * ObjectDisposedException caught in any member, and after that the stream is never touched again.
 * Only ObjectDisposedException is caught, so argument errors from the stream still reach the
 * caller.
 */
using System;
using System.IO;

namespace LanlaTra.AspNet.Framework.Pipeline.ResponseCapture
{
    public class MemoryStreamWrapper : IDisposable
    {
        /// <summary>
        /// Created in the constructor and owned by this wrapper; only Dispose(true) disposes it.
        /// </summary>
        private readonly MemoryStream _stream;
        /// <summary>
        /// Set by Dispose or by any caught ObjectDisposedException, and never cleared.
        /// </summary>
        private bool _disposed = false;

        public MemoryStreamWrapper()
        {
            _stream = new MemoryStream();
        }

        public bool IsOpen()
        {
            // After Close this can still return true, because Close does not set the flag; it
            // turns false only when a later call catches ObjectDisposedException.
            return !_disposed;
        }

        public long Length
        {
            get
            {
                if (!_disposed)
                {
                    try
                    {
                        return _stream.Length;
                    }
                    catch (ObjectDisposedException)
                    {
                        _disposed = true;
                    }
                }
                // A disposed wrapper reports 0, the same as an empty stream, so callers cannot
                // tell the two apart from Length alone.
                return 0;
            }
        }

        public long Position
        {
            get
            {
                if (!_disposed)
                {
                    try
                    {
                        return _stream.Position;
                    }
                    catch (ObjectDisposedException)
                    {
                        _disposed = true;
                    }
                }
                return 0;
            }
            // When disposed, the assigned value is silently discarded.
            set
            {
                if (!_disposed)
                {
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
        }

        internal void SetLength(long value)
        {
            if (!_disposed)
            {
                try
                {
                    _stream.SetLength(value);
                }
                catch (ObjectDisposedException)
                {
                    _disposed = true;
                }
            }
        }

        internal void Seek(long offset, SeekOrigin origin)
        {
            if (!_disposed)
            {
                try
                {
                    _stream.Seek(offset, origin);
                }
                catch (ObjectDisposedException)
                {
                    _disposed = true;
                }
            }
        }

        internal byte[] ToArray()
        {
            if (!_disposed)
            {
                try
                {
                    return _stream.ToArray();
                }
                catch (ObjectDisposedException)
                {
                    _disposed = true;
                }
            }
            // Null rather than an empty array, so callers must check for null before using the
            // result.
            return null;
        }

        internal void Close()
        {
            if (!_disposed)
            {
                try
                {
                    // Closing does not set _disposed; that happens on the next member call whose
                    // stream access throws.
                    _stream.Close();
                }
                catch (ObjectDisposedException)
                {
                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// Writes a sequence of bytes to the underlying stream.
        /// </summary>
        internal void Write(byte[] buffer, int offset, int count)
        {
            if (!_disposed)
            {
                try
                {
                    // When disposed, the bytes are dropped without any error, so a caller cannot
                    // tell a lost write from a completed one.
                    _stream.Write(buffer, offset, count);
                }
                catch (ObjectDisposedException)
                {
                    _disposed = true;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // When disposing is false, the stream is left alone and only the flag is set.
            if (disposing)
                _stream?.Dispose();
            _disposed = true;
        }
    }
}
