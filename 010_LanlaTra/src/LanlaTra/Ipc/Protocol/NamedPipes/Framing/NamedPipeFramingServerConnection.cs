using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Ipc.Protocol.Server.Framing;

namespace LanlaTra.Ipc.Protocol.NamedPipes.Framing
{
    /// <summary>
    /// <see cref="IFramingServerConnection"/> implementation for Named Pipes.
    /// </summary>
    public class NamedPipeFramingServerConnection : IFramingServerConnection
    {
        /// <summary>
        /// Gets whether this pipe is connected.
        /// </summary>
        public bool IsConnected => _pipeServer.IsConnected;

        private readonly NamedPipeServerStream _pipeServer;

        /// <summary>
        /// Creates a connection from an existing <see cref="NamedPipeServerStream"/>.
        /// </summary>
        /// <param name="pipeServer">
        /// An established <see cref="NamedPipeServerStream"/> from whom incoming data will be read.
        /// </param>
        public NamedPipeFramingServerConnection(NamedPipeServerStream pipeServer)
        {
            _pipeServer = pipeServer;
        }

        /// <inheritdoc/>
        public async Task<byte[]> ReadFrame(CancellationToken cancellationToken = default)
        {
            // ReadFrame depends on IsMessageComplete, which only reports message boundaries in
            // message read mode; in byte mode the loop could never tell where one frame ends.
            if (_pipeServer.ReadMode != PipeTransmissionMode.Message)
            {
                throw new NotImplementedException("Stream mode is invalid, only read mode 'message' is supported.");
            }

            // A message longer than 4096 bytes arrives over several reads; for example, 10000
            // bytes come as 4096, 4096 and 1808, and all are appended before returning.
            var buf = new byte[4096];
            var stream = new MemoryStream();

            do
            {
                // If the client disconnects, ReadAsync returns 0 and an empty chunk is appended.
                var readBytes = await _pipeServer.ReadAsync(buf, 0, buf.Length, cancellationToken);
                await stream.WriteAsync(buf, 0, readBytes, cancellationToken);
            }
            while (!_pipeServer.IsMessageComplete);

            // The stream is in memory, so flushing changes nothing; ToArray copies only the bytes
            // actually written.
            await stream.FlushAsync(cancellationToken);
            return stream.ToArray();
        }

        /// <inheritdoc/>
        public async Task WriteFrame(byte[] bytes, CancellationToken cancellationToken = default)
        {
            // One WriteAsync call becomes one message only when the pipe was created in message
            // mode; otherwise the reader could not find frame boundaries.
            if (_pipeServer.TransmissionMode != PipeTransmissionMode.Message)
            {
                throw new NotImplementedException("Stream mode is invalid, only write mode 'message' is supported.");
            }

            await _pipeServer.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
            // Flushing here sends the whole frame before the call returns.
            await _pipeServer.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Disposes the connection. This will also dispose the underlying <see cref="NamedPipeServerStream"/> instance.
        /// </summary>
        public void Dispose()
        {
            // The connection owns the pipe stream, so disposing the connection closes the client's
            // pipe.
            _pipeServer.Dispose();
        }
    }
}
