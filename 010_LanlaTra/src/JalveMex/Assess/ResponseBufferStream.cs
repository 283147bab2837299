using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Product.Assess;

namespace JalveMex.Assess
{
	/// <summary>
	/// Contains a copy of a response stream to enable capturing response body
	/// </summary>
	public class ResponseBufferStream : Stream, IReadOnlyResponseBufferStream
	{

		/// <summary>
		/// The maximum amount of a response body that will be captured
		/// </summary>
		private const int MaxCapturedResponseLength = 78000;

		/// <summary>
		/// Callback for setting the response body for all response events.
		/// </summary>
		private readonly Action<byte[]> _setResponseBodyCallback;

		/// <summary>
		/// Used to wrap in a disabled scope so that copying doesn't trigger framework events
		/// </summary>
		private readonly IAssessScopeHelper _assessScopeHelper;

		/// <summary>
		/// Original response stream
		/// </summary>
		private readonly Stream _originalResponseStream;

		/// <summary>
		/// <see cref="Stream"/> used to capture response
		/// </summary>
		private readonly MemoryStream _capturedResponse;

		/// <summary>
		/// <c>true</c> if this instance has disposed, otherwise <c>false</c>.
		/// </summary>
		private bool _isDisposed;

		/// <summary>
		/// Gets a value that indicates whether the current stream supports reading
		/// </summary>
		/// <returns>
		/// <c>true</c> if the stream supports reading; otherwise, <c>false</c>
		/// </returns>
		public override bool CanRead
		{
			get
			{
				return _originalResponseStream.CanRead;
			}
		}

		/// <summary>
		/// Gets a value that indicates whether the current stream supports seek operations
		/// </summary>
		/// <returns>
		/// <c>true</c> if the stream supports seeking; otherwise, <c>false</c>
		/// </returns>
		public override bool CanSeek
		{
			get
			{
				return _originalResponseStream.CanSeek;
			}
		}

		/// <summary>
		/// Gets a value that determines whether the current stream can time out
		/// </summary>
		/// <returns>A value that determines whether the current stream can time out</returns>
		public override bool CanTimeout
		{
			get
			{
				return _originalResponseStream.CanTimeout;
			}
		}

		/// <summary>
		/// Gets a value that indicates whether the current stream supports writing
		/// </summary>
		/// <returns>
		/// <c>true</c> if the stream supports writing; otherwise, <c>false</c>
		/// </returns>
		public override bool CanWrite
		{
			get
			{
				return _originalResponseStream.CanWrite;
			}
		}

		/// <summary>
		/// When overridden in a derived class, gets the length in bytes of the stream
		/// </summary>
		/// <returns>
		/// A long value representing the length of the stream in bytes.
		/// </returns>
		public override long Length
		{
			get
			{
				return _originalResponseStream.Length;
			}
		}

		/// <summary>
		/// When overridden in a derived class, gets or sets the position within the current stream
		/// </summary>
		/// <returns>
		/// The current position within the stream.
		/// </returns>
		public override long Position
		{
			get
			{
				return _originalResponseStream.Position;
			}

			set
			{
				// Do our best to keep the captured position in sync. The captured position is capped at the captured length whereas the original position
				// can increase without bound.
				_originalResponseStream.Position = value;
				// The closed-capture check stops the position from being set on a closed
				// MemoryStream, which would throw.
				if (_capturedResponse.CanRead)
				{
					// The captured stream is shorter than the original once the cap is reached.
					// Clamping keeps its position within its length: setting 100,000 with 78,000
					// captured gives 78,000. This is skipped once the capture is closed, because a
					// closed MemoryStream reports CanRead as false.
					_capturedResponse.Position = Math.Min(value, _capturedResponse.Length);
				}
			}
		}

		/// <summary>
		/// Gets or sets a value, in miliseconds, that determines how long the stream will attempt to read before timing out
		/// </summary>
		/// <returns>A value, in miliseconds, that determines how long the stream will attempt to read before timing out</returns>
		public override int ReadTimeout
		{
			get
			{
				return _originalResponseStream.ReadTimeout;
			}

			set
			{
				_originalResponseStream.ReadTimeout = value;
			}
		}

		/// <summary>
		/// Gets or sets a value, in miliseconds, that determines how long the stream will attempt to write before timing out
		/// </summary>
		/// <returns>A value, in miliseconds, that determines how long the stream will attempt to write before timing out</returns>
		public override int WriteTimeout
		{
			get
			{
				return _originalResponseStream.WriteTimeout;
			}

			set
			{
				_originalResponseStream.WriteTimeout = value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ResponseBufferStream" /> class.
		/// </summary>
		/// <param name="setResponseBodyCallback">The callback for setting response body</param>
		/// <param name="assessScopeHelper">Helper to create scopes that are used when copying</param>
		/// <param name="originalStream">original <see cref="Stream"/> for response</param>
		public ResponseBufferStream(Action<byte[]> setResponseBodyCallback, IAssessScopeHelper assessScopeHelper, Stream originalStream)
		{
			_setResponseBodyCallback = setResponseBodyCallback;
			_assessScopeHelper = assessScopeHelper;
			_originalResponseStream = originalStream;
			// The capture starts empty and grows only through the write paths. Read, CopyTo and
			// the read overloads never add to it.
			_capturedResponse = new MemoryStream();
		}

		/// <summary>
		/// Gets the captured response that was written out to the stream
		/// </summary>
		/// <returns>The bytes that were entered into the stream</returns>
		public byte[] GetCapturedBody()
		{
			// Returns a copy, so the caller can keep the array after the stream is closed and
			// later writes do not change it.
			return _capturedResponse.ToArray();
		}

		/// <summary>
		/// Begins an asynchronous read operation.
		/// </summary>
		/// <param name="buffer">Target buffer</param>
		/// <param name="offset">Position within target buffer to begin reading data</param>
		/// <param name="count">Maximum number of bytes to read from this stream</param>
		/// <param name="callback">Callback method to invoke when read operation completes</param>
		/// <param name="state">State data associated with the read operation</param>
		/// <returns>
		/// Returns an asynchronous state object that you can use to fetch the result of the operation
		/// </returns>
		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return _originalResponseStream.BeginRead(buffer, offset, count, callback, state);
		}

		/// <summary>
		/// Begins an asynchronous write operation.
		/// </summary>
		/// <param name="buffer">Data to write to intercepted stream</param>
		/// <param name="offset">Position within buffered data to begin reading</param>
		/// <param name="count">Maximum number of bytes to write to intercepted stream</param>
		/// <param name="callback">Callback method to invoke when write operation completes</param>
		/// <param name="state">State data associated with the write operation</param>
		/// <returns>
		/// Returns an asynchronous state object that can be used to fetch the result of the operation
		/// </returns>
		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			// This path writes to the capture before starting the write on the original stream.
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
			{
				var remainingCapture = Math.Min((MaxCapturedResponseLength - (int)_capturedResponse.Position), count);
				_capturedResponse.Write(buffer, offset, remainingCapture);
			}
			return _originalResponseStream.BeginWrite(buffer, offset, count, callback, state);
		}

		/// <summary>
		/// Closes the current stream and releases any resources associated with the current stream
		/// </summary>
		public override void Close()
		{
			// The scope is opened with true around the whole close so that closing the original
			// stream, copying the capture and running the callback happen inside it; the helper's
			// field comment says this keeps the copy from triggering framework events.
			using (_assessScopeHelper.StartScope(true))
			{
				// The original stream is closed before the capture is read, so any write the close
				// itself causes is already done when the snapshot is taken.
				_originalResponseStream.Close();

				byte[] capturedResponseBody = null;
				if (_capturedResponse != null)
				{
					// ToArray copies everything captured, no matter the current position. It must
					// run before Close below, because the captured stream can no longer be used
					// once it is closed.
					capturedResponseBody = _capturedResponse.ToArray();
					_capturedResponse.Close();
				}

				// The callback receives the snapshot taken above, which holds at most
				// MaxCapturedResponseLength bytes from the capped write paths. A response with no
				// body gives an empty array.
				_setResponseBodyCallback(capturedResponseBody);
			}
		}

		/// <summary>
		/// Reads the bytes from the current stream and writes them to another stream.
		/// </summary>
		/// <param name="destination">The stream to which the contents of the current stream will be copied.</param>
		/// <param name="bufferSize">The size, in bytes, of the buffer. This value must be greater than zero.
		/// The default size is 81920.</param>
		public override void CopyTo(Stream destination, int bufferSize)
		{
			// The copy reads from the original stream only, so it adds nothing to the capture.
			_originalResponseStream.CopyTo(destination, bufferSize);
		}

		/// <summary>
		/// Asynchronously reads the bytes from the current stream and writes them to another stream,
		/// using a specified buffer size and cancellation token.
		/// </summary>
		/// <param name="destination">The stream to which the contents of the current stream will be copied.</param>
		/// <param name="bufferSize">The size, in bytes, of the buffer. This value must be greater than zero. The default size is 4096.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests, or default value if cancellation is not required</param>
		/// <returns>
		/// A task that represents the asynchronous copy operation.
		/// </returns>
		public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
		{
			return _originalResponseStream.CopyToAsync(destination, bufferSize, cancellationToken);
		}

		/// <summary>
		/// Waits for the pending asynchronous read to complete
		/// </summary>
		/// <param name="asyncResult">The reference to the pending asynchronous request to finish</param>
		/// <returns>
		/// Returns the number of bytes read from the stream, between zero (0) and the number of bytes you requested.
		/// Streams return zero (0) only at the end of the stream, otherwise, they should block until at least one byte
		/// is available.
		/// </returns>
		public override int EndRead(IAsyncResult asyncResult)
		{
			return _originalResponseStream.EndRead(asyncResult);
		}

		/// <summary>
		/// Ends an asynchronous write operation.
		/// </summary>
		/// <param name="asyncResult">Reference to pending asynchronous request to finish</param>
		public override void EndWrite(IAsyncResult asyncResult)
		{
			_originalResponseStream.EndWrite(asyncResult);
		}

		/// <summary>
		/// When overridden in a derived class, clears all buffers for this stream and causes
		/// any buffered data to be written to the underlying device
		/// </summary>
		public override void Flush()
		{
			_originalResponseStream.Flush();
		}

		/// <summary>
		/// Asynchronously clears all buffers for this stream, causes any buffered data to be written to the underlying device,
		/// and monitors cancellation requests.
		/// </summary>
		/// <param name="cancellationToken">The token to monitor for cancellation requests, or default value if cancellation is not required</param>
		/// <returns>
		/// A task that represents the asynchronous flush operation.
		/// </returns>
		public override Task FlushAsync(CancellationToken cancellationToken)
		{
			return _originalResponseStream.FlushAsync(cancellationToken);
		}

		/// <summary>
		/// Reads the specified number of bytes from intercepted stream into buffer
		/// </summary>
		/// <param name="buffer">Buffer to read data into</param>
		/// <param name="offset">Position within buffer to begin reading</param>
		/// <param name="count">Maximum number of bytes to read from intercepted stream</param>
		/// <returns>Total number of bytes read from stream</returns>
		public override int Read(byte[] buffer, int offset, int count)
		{
			// Reads go straight to the original stream and are never captured. Only bytes written
			// through this wrapper are captured.
			return _originalResponseStream.Read(buffer, offset, count);
		}

		/// <summary>
		/// Reads a sequence of bytes from the current stream and advances the position within the stream by the
		/// number of bytes read.
		/// </summary>
		/// <param name="destination">A region of memory. When this method returns, the contents of this region are
		/// replaced by the bytes read from the current source.</param>
		/// <returns>The number of bytes read from the current source. Can return 0 (zero) if there are no bytes
		/// left in the stream or count was 0.</returns>
		/// <exception cref="NotSupportedException">The intercepted stream does not support read operations</exception>
		/// <remarks>Should only be present for 3.0 and up</remarks>
		public override int Read(Span<byte> destination)
		{
			return _originalResponseStream.Read(destination);
		}

		/// <summary>
		/// Asynchronously reads the bytes from the current stream and writes them to a byte array,
		/// using a specified buffer size, beginning at the specified position in the buffer, and reads a specified
		/// maximum number of bytes, and monitors cancellation requests.
		/// </summary>
		/// <param name="buffer">The buffer to write the data into.</param>
		/// <param name="offset">The byte offset in buffer at which to begin writing data from the stream.</param>
		/// <param name="count">The maximum number of bytes to read. May read less.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests, or default value if cancellation is not required</param>
		/// <returns>
		/// A task that represents the asynchronous read operation.
		/// </returns>
		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			return _originalResponseStream.ReadAsync(buffer, offset, count, cancellationToken);
		}

		/// <summary>
		/// Reads a byte from the underlying stream and returns the byte cast to an int, or returns
		/// -1 if reading from the end of the stream.
		/// </summary>
		/// <returns>The byte cast to an int, or -1 if reading from the end of the stream.</returns>
		public override int ReadByte()
		{
			return _originalResponseStream.ReadByte();
		}

		/// <summary>
		/// Reads a sequence of bytes from the current stream, advances the position within the stream by the number
		/// of bytes read, and monitors cancellation requests.
		/// </summary>
		/// <param name="destination">A region of memory. When this method returns, the contents of this region are
		/// replaced by the bytes read from the current source.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests. The default value is <see cref="P:System.Threading.CancellationToken.None" />.</param>
		/// <returns>A task that represents the asynchronous read operation. The value of its <see cref="P:System.Threading.Tasks.ValueTask`1.Result" /> property
		/// contains the total number of bytes read into the buffer. The result value can be less than the number of bytes requested
		/// if the number of bytes currently available is less than the requested number, or it can be 0 (zero) if the end of the
		/// stream has been reached.</returns>
		public override ValueTask<int> ReadAsync(Memory<byte> destination, System.Threading.CancellationToken cancellationToken = default)
		{
			return _originalResponseStream.ReadAsync(destination, cancellationToken);
		}

		/// <summary>
		/// Sets the position within the current stream
		/// </summary>
		/// <param name="offset">A byte offset relative to the loc parameter</param>
		/// <param name="loc">A value of type <see cref="SeekOrigin"/> indicating the reference point used to obtain the new position</param>
		/// <returns>The new position within the current stream.</returns>
		public override long Seek(long offset, SeekOrigin loc)
		{
			// The original stream resolves the offset and origin into an absolute position, so the
			// capture is moved to that result rather than applying the same offset and origin
			// itself.
			long seekResult = _originalResponseStream.Seek(offset, loc);

			if (_capturedResponse.CanRead)
			{
				// The capture position is clamped to its own length for the same reason as in the
				// Position setter. For example, seeking to 90,000 after 78,000 bytes were captured
				// places the capture at 78,000.
				_capturedResponse.Position = Math.Min(seekResult, _capturedResponse.Length);
			}

			return seekResult;
		}

		/// <summary>
		/// Sets the length of the current stream
		/// </summary>
		/// <param name="value">The desired length of the current stream in bytes.</param>
		public override void SetLength(long value)
		{
			_originalResponseStream.SetLength(value);
			// Skipped once the capture is closed, because a closed MemoryStream reports CanWrite
			// as false.
			if (_capturedResponse.CanWrite)
			{
				// The captured length never goes past MaxCapturedResponseLength.
				// SetLength(100,000) truncates or extends the capture only to 78,000, while the
				// original stream gets the full value.
				_capturedResponse.SetLength(Math.Min(value, MaxCapturedResponseLength));
			}
		}

		/// <summary>
		/// Writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
		/// </summary>
		/// <param name="source">A region of memory. This method copies the contents of this region to the current stream.</param>
		public override void Write(ReadOnlySpan<byte> source)
		{
			_originalResponseStream.Write(source);
			// The original stream is written first, so the client output does not depend on the
			// capture. If the original write throws, nothing is captured. CanRead and CanWrite
			// become false once the MemoryStream is closed, so writes after Close only reach the
			// original stream.
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
			{
				// The check above keeps Position below MaxCapturedResponseLength, so the cast to
				// int cannot overflow and remainingCapture is always at least 1. For example, at
				// position 77,990 only 10 bytes remain.
				var remainingCapture = MaxCapturedResponseLength - (int)_capturedResponse.Position;

				// Only the leading part of the source that fits is kept. A 50-byte write at
				// position 77,990 copies its first 10 bytes, and every later write is skipped by
				// the position check.
				var sourceToCopy = source.Length > remainingCapture ? source.Slice(0, remainingCapture) : source;
				_capturedResponse.Write(sourceToCopy);
			}
		}

		/// <summary>
		/// Writes a sequence of bytes to the current stream and advances the position within the stream by the number of bytes written.
		/// </summary>
		/// <param name="buffer">Data to write to intercepted stream</param>
		/// <param name="offset">Position within buffered data to begin reading</param>
		/// <param name="count">Maximum number of bytes to write to intercepted stream</param>
		public override void Write(byte[] buffer, int offset, int count)
		{
			_originalResponseStream.Write(buffer, offset, count);
			// The same rules as the span overload apply: write the original first, skip the
			// capture once it is closed, and stop at MaxCapturedResponseLength.
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
			{
				// Takes the smaller of the room left and the requested count. At position 77,990
				// with count 4096, only 10 bytes from offset are copied. At position 100 with
				// count 50, all 50 are copied.
				var remainingCapture = Math.Min((MaxCapturedResponseLength - (int)_capturedResponse.Position), count);
				_capturedResponse.Write(buffer, offset, remainingCapture);
			}
		}

		/// <summary>
		/// Writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
		/// </summary>
		/// <param name="source">A read-only region of memory. This method copies the contents of this region to the current stream.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests. The default value is <see cref="P:System.Threading.CancellationToken.None" />.</param>
		/// <returns>A task that represents the asynchronous write operation.</returns>
		public override async ValueTask WriteAsync(ReadOnlyMemory<byte> source, CancellationToken cancellationToken = default)
		{
			// The original write is awaited before anything is captured, so a cancelled or failed
			// write to the client leaves the capture unchanged.
			await _originalResponseStream.WriteAsync(source, cancellationToken);
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
			{
				// The position is below MaxCapturedResponseLength here, so the remaining room is
				// positive and fits in an int.
				var remainingCapture = MaxCapturedResponseLength - (int)_capturedResponse.Position;

				// The slice trims the memory to the room left. For example, 1,000 bytes at
				// position 77,500 keep only their first 500.
				var sourceToCopy = source.Length > remainingCapture ? source.Slice(0, remainingCapture) : source;
				await _capturedResponse.WriteAsync(sourceToCopy, cancellationToken);
			}
		}

		/// <summary>
		/// Asynchronously writes a sequence of bytes to the current stream, advances the current position within this stream by the number of bytes written, and monitors cancellation requests.
		/// </summary>
		/// <param name="buffer">The byte array representing the data to write to the current stream.</param>
		/// <param name="offset">The zero-based byte offset in <code>buffer</code> at which to begin copying bytes to the current stream.</param>
		/// <param name="count">The maximum number of bytes to write to the current stream.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests, or default value if cancellation is not required</param>
		/// <returns>
		/// A task that represents the asynchronous write operation.
		/// </returns>
		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			// The original write completes before the capture, so both see the same order of bytes
			// for each await.
			await _originalResponseStream.WriteAsync(buffer, offset, count, cancellationToken);
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
			{
				// The cap matches the synchronous byte-array overload: copy the lesser of the room
				// left and count.
				var remainingCapture = Math.Min((MaxCapturedResponseLength - (int)_capturedResponse.Position), count);
				await _capturedResponse.WriteAsync(buffer, offset, remainingCapture, cancellationToken);
			}
		}

		/// <summary>
		/// Writes a byte to the underlying stream and advances the current position by one byte.
		/// </summary>
		/// <param name="value">The byte to write to the stream.</param>
		public override void WriteByte(byte value)
		{
			_originalResponseStream.WriteByte(value);
			// A single byte is copied only while the position is under the cap, so the capture
			// stops at exactly MaxCapturedResponseLength bytes.
			if (_capturedResponse.CanRead && _capturedResponse.CanWrite && _capturedResponse.Position < MaxCapturedResponseLength)
			{
				_capturedResponse.WriteByte(value);
			}
		}

		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="Stream"/> and
		/// optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources;
		/// <c>false</c> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			// The base class runs first on every call. The _isDisposed flag keeps the wrapped
			// streams from being disposed twice when Dispose is called again.
			base.Dispose(disposing);
			if (_isDisposed)
			{
				return;
			}

			// The wrapped streams are managed objects, so they are released only when disposing is
			// true.
			if (disposing)
			{
				_originalResponseStream.Dispose();
				_capturedResponse.Dispose();
			}

			_isDisposed = true;
		}

        /// <summary>
        /// Asynchronously disposes the original and captured streams.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            // The base class runs first, then the flag check keeps repeated calls from disposing
            // the wrapped streams again.
            await base.DisposeAsync();
            if (_isDisposed)
            {
                return;
            }

            // The original stream is disposed before the capture, the same order as in the
            // synchronous path.
            await _originalResponseStream.DisposeAsync();
            await _capturedResponse.DisposeAsync();

            // The flag is shared with Dispose(bool), so whichever path runs first is the one that
            // releases the wrapped streams.
            _isDisposed = true;
        }
    }
}
