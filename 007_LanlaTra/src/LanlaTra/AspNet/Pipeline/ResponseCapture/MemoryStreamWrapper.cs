/*
 * Wraps a MemoryStream so that calls made after it is disposed do not throw. Each operation first
 * checks a disposed flag. If the inner stream throws ObjectDisposedException, the flag is set and
 * the call quietly does nothing. After that, Length and Position read 0, ToArray returns null, and
 * writes, seeks and resizes are ignored.
 */
using System;
using System.IO;

namespace LanlaTra.AspNet.Pipeline.ResponseCapture
{
	public class MemoryStreamWrapper : IDisposable
	{
		public MemoryStreamWrapper()
		{
			_stream = new MemoryStream();
		}

		public bool IsOpen()
		{
			// This stays true until Dispose runs or until an operation catches
			// ObjectDisposedException. Close alone does not clear it.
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

				// Returning 0 lets a caller that compares Length against a size limit treat a dead
				// stream as empty.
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

			// The result is null, not an empty array, once the stream is known to be disposed.
			return null;
		}

		internal void Close()
		{
			if (!_disposed)
			{
				try
				{
					// Close does not set the flag. The next operation that throws
					// ObjectDisposedException sets it instead.
					_stream.Close();
				}
				catch (ObjectDisposedException)
				{
					_disposed = true;
				}
			}
		}

		internal void Write(byte[] buffer, int offset, int count)
		{
			if (!_disposed)
			{
				try
				{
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
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// A repeated Dispose returns here. The flag is set even when disposing is false,
			// although the stream is then left untouched.
			if (_disposed) { return; }
			if (disposing)
			{
				_stream?.Dispose();
			}
			_disposed = true;
		}

		private readonly MemoryStream _stream;
		private bool _disposed;
	}
}
