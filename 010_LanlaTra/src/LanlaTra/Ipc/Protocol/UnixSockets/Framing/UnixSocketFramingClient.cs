using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Ipc.Protocol.Client.Framing;

namespace LanlaTra.Ipc.Protocol.UnixSockets.Framing
{
    /// <summary>
    /// Connects to a server's socket file in the temp folder and exchanges length-prefixed frames.
    /// </summary>
    public class UnixSocketFramingClient : IFramingClient
    {
        private Socket _socket;

        public async Task Connect(string serverId, CancellationToken cancellationToken = default)
        {
            if (_socket != null)
            {
                throw new Exception("Connect may only be called once.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            _socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            var endPoint = new UnixSocketEndPoint(UnixSocketServerIdConverter.GetDescriptorName(serverId));
            using (cancellationToken.Register(_socket.Dispose))
            {
                await Task.Factory.FromAsync(_socket.BeginConnect, _socket.EndConnect, endPoint, null);
            }
        }

        public Task<byte[]> ReadFrame(CancellationToken cancellationToken = default)
        {
            if (_socket == null)
            {
                throw new Exception("Connect must be called before reading a frame.");
            }

            return UnixSocketFraming.ReadFrame(_socket, cancellationToken);
        }

        public Task WriteFrame(byte[] bytes, CancellationToken cancellationToken = default)
        {
            if (_socket == null)
            {
                throw new Exception("Connect must be called before writing a frame.");
            }

            return UnixSocketFraming.WriteFrame(_socket, bytes, cancellationToken);
        }

        public Task<IReadOnlyCollection<string>> DiscoverServers(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var allFiles = Directory.GetFiles(UnixSocketServerIdConverter.GetSearchDirectory());
                var results = UnixSocketServerIdConverter.FilterAndNormalizeDescriptors(allFiles).ToList();
                return Task.FromResult<IReadOnlyCollection<string>>(results);
            }
            catch
            {
                return Task.FromResult<IReadOnlyCollection<string>>(Array.Empty<string>());
            }
        }

        public void Dispose()
        {
            _socket?.Dispose();
        }
    }
}
