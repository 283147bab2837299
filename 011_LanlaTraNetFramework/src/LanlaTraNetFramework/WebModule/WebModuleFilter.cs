/*
 * Wraps a response filter stream: every read, write, seek, flush and length call goes to the
 * wrapped stream, while the first 78,000 written bytes are also copied into a MemoryStreamWrapper.
 * Seek, Position and SetLength are applied to the copy as well so its offsets follow the wrapped
 * stream. Close closes the wrapped stream, hands the copied bytes to the setResponseBody callback
 * and closes the copy, all inside a ScopeHelper built from the assess context. Dispose releases
 * both streams and sets them to null.
 */
using System;
using System.IO;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.WebModule
{
    public class WebModuleFilter : Stream
    {
        /// <summary>
        /// Cap on the copied bytes only; output beyond it still reaches the wrapped stream.
        /// </summary>
        private const int BufferObjectInputSizeLimit = 78000;

        private readonly Action<byte[]> setResponseBody;

        // We use a Stream filter to copy the response stream while it is written to the current filter.
        // Since the copy has a maximum size, it is not guaranteed to handle all use cases.
        private readonly IAssessContext assessContext;
        /// <summary>
        /// Receives all output; set to null by Dispose.
        /// </summary>
        private Stream streamHolder;
        /// <summary>
        /// Set to null by Dispose, after which Close passes null to the callback.
        /// </summary>
        private MemoryStreamWrapper memoryStream;

        //If its disposed, don't dispose of it again.
        private bool disposed;

        public override bool CanRead => streamHolder.CanRead;

        public override bool CanSeek => streamHolder.CanSeek;

        public override bool CanWrite => streamHolder.CanWrite;

        public override long Length => streamHolder.Length;

        public override long Position
        {
            get => streamHolder.Position;
            set
            {
                // Set on the copy first so later copied writes land at the same offset as in the
                // wrapped stream.
                memoryStream.Position = value;
                streamHolder.Position = value;
            }
        }

        public WebModuleFilter(Action<byte[]> setResponseBody, Stream currentFilter, IAssessContext assessContext)
        {
            this.setResponseBody = setResponseBody;
            streamHolder = currentFilter;
            this.assessContext = assessContext;
            memoryStream = new MemoryStreamWrapper();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The wrapped stream always gets the full buffer before the copy is capped, so
            // trimming count below affects only the copy.
            streamHolder.Write(buffer, offset, count);

            // copy data to memory stream until we hit its length cap
            while (memoryStream != null && memoryStream.IsOpen())
            {
                if (memoryStream.Length >= BufferObjectInputSizeLimit)
                {
                    break;
                }

                // Example: at position 77,000 a 4,000-byte write exceeds 78,000, so count becomes
                // 1,000 and only the first 1,000 bytes are copied; the next write sees Length at
                // 78,000 and copies nothing.
                if (memoryStream.Position + count > BufferObjectInputSizeLimit)
                {
                    // We cannot add the full buffer to the stream so only use what we can
                    count = BufferObjectInputSizeLimit - (int)memoryStream.Position;
                }

                memoryStream.WriteBytes(buffer, offset, count);
                // The loop body runs at most once per Write.
                break;
            }
        }

        public override void Close()
        {
            using var protectScopeHelper = new ScopeHelper(assessContext);

            streamHolder?.Close();

            byte[] responseBody = null;

            // copy memories
            if (memoryStream != null)
            {
                responseBody = memoryStream.GetBytes();
                memoryStream.CloseStream();
            }

            // Called even when there is no copy, in which case it receives null.
            setResponseBody(responseBody);
        }

        internal byte[] GetBufferedContent() => memoryStream.GetBytes();

        public override int Read(byte[] buffer, int offset, int count)
        {
            return streamHolder.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            memoryStream.SeekStream(offset, origin);
            return streamHolder.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            memoryStream.SetStreamLength(value);
            streamHolder.SetLength(value);
        }

        public override void Flush()
        {
            streamHolder.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls release the streams only once.
            base.Dispose(disposing);

            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                streamHolder?.Dispose();
                streamHolder = null;

                memoryStream?.Dispose();
                memoryStream = null;
            }

            disposed = true;
        }
    }
}
