/*
 * Passes every stream operation through to a wrapped response stream, and keeps a copy of the
 * first 78,000 bytes written in a memory stream. Each write method forwards the data and then
 * appends as much as fits under the cap to the copy. Seek, Position and SetLength keep the copy's
 * position and length in step with the wrapped stream. Reads and copies go only to the wrapped
 * stream and are never captured. Close ends the wrapped stream, then hands the captured bytes to
 * the callback given to the constructor.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Product.Assess;

namespace JalveMex.Product.Assess
{
	public class ResponseBufferStream : Stream, IReadOnlyResponseBufferStream
	{
		/// <summary>
		/// Cap on captured bytes. Every write path checks the capture position against it before
		/// copying, so a larger body still reaches the wrapped stream in full.
		/// </summary>
		private const int MaxCapturedResponseLength = 78_000;

		private readonly Action<byte[]> _setResponseBodyCallback;
		private readonly IAssessScopeHelper _assessScopeHelper;
		private readonly Stream _originalResponseStream;
		/// <summary>
		/// Holds the captured copy. Once it is closed or disposed, its CanRead and CanWrite become
		/// false, so every write path stops copying into it.
		/// </summary>
		private readonly MemoryStream _capturedResponse;

		private bool _isDisposed;

		public override bool CanRead => _originalResponseStream.CanRead;
		public override bool CanSeek => _originalResponseStream.CanSeek;
		public override bool CanTimeout => _originalResponseStream.CanTimeout;
		public override bool CanWrite => _originalResponseStream.CanWrite;
		public override long Length => _originalResponseStream.Length;

		public override long Position
		{
			get => _originalResponseStream.Position;
			set
			{
				_originalResponseStream.Position = value;
				// Clamps to the captured length, so a position past the cap cannot move the copy
				// beyond the data it holds.
				if (_capturedResponse.CanRead)
					_capturedResponse.Position = Math.Min(value, _capturedResponse.Length);
			}
		}

		public override int ReadTimeout
		{
			get => _originalResponseStream.ReadTimeout;
			set => _originalResponseStream.ReadTimeout = value;
		}

		public override int WriteTimeout
		{
			get => _originalResponseStream.WriteTimeout;
			set => _originalResponseStream.WriteTimeout = value;
		}

		public ResponseBufferStream(Action<byte[]> setResponseBodyCallback, IAssessScopeHelper assessScopeHelper, Stream originalStream)
		{
			_setResponseBodyCallback = setResponseBodyCallback;
			_assessScopeHelper = assessScopeHelper;
			_originalResponseStream = originalStream;
			_capturedResponse = new MemoryStream();
		}

		/// <summary>
		/// Returns a new array of the bytes captured so far, which is at most 78,000 bytes.
		/// </summary>
		public byte[] GetCapturedBody() => _capturedResponse.ToArray();

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) =>
            _originalResponseStream.BeginRead(buffer, offset, count, callback, state);

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			// The copy here is made before the wrapped write begins, unlike the synchronous Write,
			// which forwards first.
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
			{
				// Position is below 78,000 here, so the int cast cannot overflow. At position
				// 77,990 with count 50, 10 bytes are captured and 40 are skipped.
				int remainingBytes = Math.Min(MaxCapturedResponseLength - (int)_capturedResponse.Position, count);
				_capturedResponse.Write(buffer, offset, remainingBytes);
			}
			return _originalResponseStream.BeginWrite(buffer, offset, count, callback, state);
		}

		public override void Close()
		{
			// The wrapped stream is closed and the callback runs inside the scope started here.
			using (_assessScopeHelper.StartScope(true))
			{
				_originalResponseStream.Close();
				var capturedBody = _capturedResponse.ToArray();
				// The bytes are taken before the close, and closing after that makes later writes
				// skip the capture.
				_capturedResponse.Close();
				_setResponseBodyCallback.Invoke(capturedBody);
			}
		}

		public override void CopyTo(Stream destination, int bufferSize)
		{
			_originalResponseStream.CopyTo(destination, bufferSize);
		}

		public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
		{
			return _originalResponseStream.CopyToAsync(destination, bufferSize, cancellationToken);
		}

		public override int EndRead(IAsyncResult asyncResult) =>
            _originalResponseStream.EndRead(asyncResult);

		public override void EndWrite(IAsyncResult asyncResult) =>
            _originalResponseStream.EndWrite(asyncResult);

		public override void Flush() =>
            _originalResponseStream.Flush();

		public override Task FlushAsync(CancellationToken cancellationToken) =>
            _originalResponseStream.FlushAsync(cancellationToken);

		public override int Read(byte[] buffer, int offset, int count) =>
            _originalResponseStream.Read(buffer, offset, count);

		public override int Read(Span<byte> destination) =>
            _originalResponseStream.Read(destination);

		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            _originalResponseStream.ReadAsync(buffer, offset, count, cancellationToken);

		public override int ReadByte() =>
            _originalResponseStream.ReadByte();

		public override ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken cancellationToken = new CancellationToken()) =>
            _originalResponseStream.ReadAsync(destination, cancellationToken);

		public override long Seek(long offset, SeekOrigin loc)
		{
			var returnVal = _originalResponseStream.Seek(offset, loc);
			// Moves the copy to the same position, clamped to its length. Seeking to 10 makes
			// later writes overwrite captured bytes from offset 10. Seeking past 78,000 leaves the
			// position at the cap, and capture stops.
			if (_capturedResponse.CanRead)
				_capturedResponse.Position = Math.Min(returnVal, _capturedResponse.Length);

			return returnVal;
		}

		public override void SetLength(long value)
		{
			_originalResponseStream.SetLength(value);
			// Truncates or extends the copy, but never beyond 78,000 bytes.
			if (_capturedResponse.CanWrite)
				_capturedResponse.SetLength(Math.Min(value, MaxCapturedResponseLength));
		}

		public override void Write(ReadOnlySpan<byte> source)
		{
			_originalResponseStream.Write(source);
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
			{
				int remainingBytes = MaxCapturedResponseLength - (int)_capturedResponse.Position;
				// Slices the span to what still fits. A 5,000-byte span with 1,000 bytes left
				// captures only its first 1,000 bytes.
				var data = source.Length > remainingBytes ? source.Slice(0, remainingBytes) : source;
				_capturedResponse.Write(data);
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			_originalResponseStream.Write(buffer, offset, count);
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
			{
				// Same clamp as BeginWrite: whichever is smaller, the bytes left under the cap or
				// the requested count.
				int remainingBytes = Math.Min(MaxCapturedResponseLength - (int)_capturedResponse.Position, count);
				_capturedResponse.Write(buffer, offset, remainingBytes);
			}
		}

		public override async ValueTask WriteAsync(ReadOnlyMemory<byte> source, CancellationToken cancellationToken = default)
		{
			await _originalResponseStream.WriteAsync(source, cancellationToken);
			// The copy is only made after the wrapped write finishes, so a write that throws or is
			// cancelled captures nothing.
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
			{
				int remainingBytes = MaxCapturedResponseLength - (int)_capturedResponse.Position;
				var data = source.Length > remainingBytes ? source.Slice(0, remainingBytes) : source;
				await _capturedResponse.WriteAsync(data, cancellationToken);
			}
		}

		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			await _originalResponseStream.WriteAsync(buffer, offset, count, cancellationToken);
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
			{
				int remainingBytes = Math.Min(MaxCapturedResponseLength - (int)_capturedResponse.Position, count);
				await _capturedResponse.WriteAsync(buffer, offset, remainingBytes, cancellationToken);
			}
		}

		public override void WriteByte(byte value)
		{
			_originalResponseStream.WriteByte(value);
			// A single byte is captured while the position is below the cap. At position 78,000 it
			// is skipped.
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
				_capturedResponse.WriteByte(value);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// The flag makes every call after the first return early, so each inner stream is
			// disposed once.
			if (_isDisposed)
				return;

			// Inner streams are disposed only on the explicit path, not from a finalizer.
			if (disposing)
			{
				_originalResponseStream.Dispose();
				_capturedResponse.Dispose();
			}
			_isDisposed = true;
		}

		public override async ValueTask DisposeAsync()
		{
			await base.DisposeAsync();
			// Shares the flag with Dispose(bool), so whichever path runs first is the only one
			// that disposes the inner streams.
			if (_isDisposed) return;
			await _originalResponseStream.DisposeAsync();
			await _capturedResponse.DisposeAsync();
			_isDisposed = true;
		}
	}
}
