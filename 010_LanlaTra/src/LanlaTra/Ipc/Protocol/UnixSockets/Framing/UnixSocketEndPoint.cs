using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanlaTra.Ipc.Protocol.UnixSockets.Framing
{
    /// <summary>
    /// The address of a Unix domain socket (a path), for frameworks whose base library has no
    /// such end point: it writes the sockaddr_un the socket calls expect.
    /// </summary>
    internal sealed class UnixSocketEndPoint : EndPoint
    {
        // sockaddr_un: a two-byte family, then the NUL-terminated path.
        private const int PathOffset = 2;

        public UnixSocketEndPoint(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public override AddressFamily AddressFamily
        {
            get { return AddressFamily.Unix; }
        }

        public override SocketAddress Serialize()
        {
            var pathBytes = Encoding.UTF8.GetBytes(Path);
            var address = new SocketAddress(AddressFamily.Unix, PathOffset + pathBytes.Length + 1);
            for (var i = 0; i < pathBytes.Length; i++)
            {
                address[PathOffset + i] = pathBytes[i];
            }

            address[PathOffset + pathBytes.Length] = 0;
            return address;
        }

        public override EndPoint Create(SocketAddress socketAddress)
        {
            var length = socketAddress.Size - PathOffset;
            var bytes = new byte[Math.Max(0, length)];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = socketAddress[PathOffset + i];
            }

            var end = Array.IndexOf(bytes, (byte)0);
            return new UnixSocketEndPoint(Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end));
        }

        public override string ToString()
        {
            return Path;
        }
    }
}
