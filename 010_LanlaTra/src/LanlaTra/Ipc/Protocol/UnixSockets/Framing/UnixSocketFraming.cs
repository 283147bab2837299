using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Ipc.Protocol.UnixSockets.Framing
{
    /// <summary>
    /// A frame on a Unix socket is a four-byte little-endian length followed by that many bytes.
    /// A closed peer reads as an empty frame.
    /// </summary>
    internal static class UnixSocketFraming
    {
        public static async Task<byte[]> ReadFrame(Socket socket, CancellationToken cancellationToken)
        {
            var header = new byte[4];
            if (!await ReadExactly(socket, header, cancellationToken))
            {
                return Array.Empty<byte>();
            }

            var length = BitConverter.ToInt32(ToLittleEndian(header), 0);
            if (length <= 0)
            {
                return Array.Empty<byte>();
            }

            var payload = new byte[length];
            if (!await ReadExactly(socket, payload, cancellationToken))
            {
                return Array.Empty<byte>();
            }

            return payload;
        }

        public static async Task WriteFrame(Socket socket, byte[] bytes, CancellationToken cancellationToken)
        {
            var frame = new byte[4 + bytes.Length];
            Buffer.BlockCopy(ToLittleEndian(BitConverter.GetBytes(bytes.Length)), 0, frame, 0, 4);
            Buffer.BlockCopy(bytes, 0, frame, 4, bytes.Length);

            using (cancellationToken.Register(socket.Dispose))
            {
                var sent = 0;
                while (sent < frame.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    sent += await socket.SendAsync(new ArraySegment<byte>(frame, sent, frame.Length - sent), SocketFlags.None);
                }
            }
        }

        private static async Task<bool> ReadExactly(Socket socket, byte[] buffer, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(socket.Dispose))
            {
                var read = 0;
                while (read < buffer.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var count = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, read, buffer.Length - read), SocketFlags.None);
                    if (count == 0)
                    {
                        return false;
                    }

                    read += count;
                }
            }

            return true;
        }

        private static byte[] ToLittleEndian(byte[] bytes)
        {
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }
    }
}
