/*
 * A response filter stream. It forwards every write to the previous filter and copies up to 78000
 * bytes of the output into a MemoryStreamWrapper. On Close it closes the previous filter, takes
 * the captured bytes and hands them to the callback inside an assess scope. Reads, Flush and the
 * capability and length properties use only the previous filter. Seek, SetLength and setting
 * Position are applied to both streams.
 */
using System;
using System.IO;
using LanlaTra.Product.Assess;

namespace LanlaTra.AspNet.Pipeline.ResponseCapture
{
	public class ResponseCaptureFilter : Stream, IResponseCaptureFilter
	{
		public ResponseCaptureFilter(Action<byte[]> setResponseBody, Stream currentFilter, IAssessScopeHelper assessScopeHelper)
		{
			_setResponseBodyCallback = setResponseBody;
			_initialResponseStream = currentFilter;
			_telrarioResponse = new MemoryStreamWrapper();
			_assessScopeHelper = assessScopeHelper;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// The real output is written first and in full, so the capture limit never truncates
			// what the client receives.
			_initialResponseStream.Write(buffer, offset, count);
			if (_telrarioResponse == null || _telrarioResponse.IsOpen() == false)
			{
				return;
			}
			if (_telrarioResponse.Length >= _maxResponseSize)
			{
				return;
			}
			// Example: at position 77000 a 4000-byte write gives 81000, which exceeds 78000, so
			// count becomes 1000 and only the first 1000 bytes of this chunk are copied. The next
			// write sees Length 78000 and copies nothing.
			if ((int)_telrarioResponse.Position + count > _maxResponseSize)
			{
				count = _maxResponseSize - (int)_telrarioResponse.Position;
			}
			_telrarioResponse.Write(buffer, offset, count);
		}

		public override void Close()
		{
			// The inner stream is closed and the callback is run inside a scope opened with true.
			using (_assessScopeHelper.StartScope(true))
			{
				_initialResponseStream?.Close();

				// The body stays null when the capture wrapper has already been cleared, and
				// ToArray on a disposed wrapper also yields null.
				byte[] body = null;
				if (_telrarioResponse != null)
				{
					body = _telrarioResponse.ToArray();
					_telrarioResponse.Close();
				}
				_setResponseBodyCallback(body);
			}
		}

		public byte[] GetCapturedBody()
		{
			return _telrarioResponse.ToArray();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return _initialResponseStream.Read(buffer, offset, count);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			// The capture copy is moved to the same offset, but the returned position comes only
			// from the previous filter.
			_telrarioResponse.Seek(offset, origin);
			return _initialResponseStream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			_telrarioResponse.SetLength(value);
			_initialResponseStream.SetLength(value);
		}

		public override void Flush()
		{
			_initialResponseStream.Flush();
		}

		public override bool CanRead => _initialResponseStream.CanRead;

		public override bool CanSeek => _initialResponseStream.CanSeek;

		public override bool CanWrite => _initialResponseStream.CanWrite;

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

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// The guard makes a repeated dispose do nothing. Clearing both fields means a later
			// Close passes a null body to the callback.
			if (_disposed) return;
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
			}

			_disposed = true;
		}

		/// <summary>
		/// This bounds only the captured copy, not the response written through.
		/// </summary>
		private const int _maxResponseSize = 78000;

		private readonly Action<byte[]> _setResponseBodyCallback;

		private Stream _initialResponseStream;

		private readonly IAssessScopeHelper _assessScopeHelper;

		private MemoryStreamWrapper _telrarioResponse;

		private bool _disposed;
	}
}
