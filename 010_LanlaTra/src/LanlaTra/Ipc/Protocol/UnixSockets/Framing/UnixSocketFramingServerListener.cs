using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Ipc.Protocol.Server.Framing;

namespace LanlaTra.Ipc.Protocol.UnixSockets.Framing
{
    /// <summary>
    /// Listens on a socket file named after the server id in the temp folder; the file is removed
    /// when the listener is disposed.
    /// </summary>
    public class UnixSocketFramingServerListener : IFramingServerListener
    {
        private readonly Socket _socket;
        private readonly string _path;

        public UnixSocketFramingServerListener(string serverId)
        {
            ServerId = serverId;
            _path = UnixSocketServerIdConverter.GetDescriptorName(serverId);
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }

            _socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            _socket.Bind(new UnixSocketEndPoint(_path));
            _socket.Listen(8);
        }

        public string ServerId { get; }

        public async Task<IFramingServerConnection> Accept(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Cancelling closes the listening socket: a listener is not reused after that.
            using (cancellationToken.Register(_socket.Dispose))
            {
                var accepted = await Task.Factory.FromAsync(_socket.BeginAccept, _socket.EndAccept, null);
                return new UnixSocketFramingServerConnection(accepted);
            }
        }

        public void Dispose()
        {
            _socket.Dispose();
            try
            {
                File.Delete(_path);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// One accepted client connection.
    /// </summary>
    public class UnixSocketFramingServerConnection : IFramingServerConnection
    {
        private readonly Socket _socket;
        private bool _closed;

        public UnixSocketFramingServerConnection(Socket socket)
        {
            _socket = socket;
        }

        public bool IsConnected
        {
            get { return !_closed && _socket.Connected; }
        }

        public async Task<byte[]> ReadFrame(CancellationToken cancellationToken = default)
        {
            var frame = await UnixSocketFraming.ReadFrame(_socket, cancellationToken);
            if (frame.Length == 0)
            {
                _closed = true;
            }

            return frame;
        }

        public Task WriteFrame(byte[] bytes, CancellationToken cancellationToken = default)
        {
            return UnixSocketFraming.WriteFrame(_socket, bytes, cancellationToken);
        }

        public void Dispose()
        {
            _socket.Dispose();
        }
    }
}
