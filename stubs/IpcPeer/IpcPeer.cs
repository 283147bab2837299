// Stand-in for the companion service the agent talks to over local IPC (the real service cannot
// be had). It listens on a Unix socket named telrario-<serverId> in the temp folder, reads
// length-prefixed UTF-8 JSON request messages and answers the paths the agent sends:
// v1/ping ("Pong!"), v1/echo (the value sent), v1/metadata (an empty object); others get 404.
// Written from the agent's callers (TypedIpcClient, IpcMessagesConverter, UnixSocketFraming),
// independent of the agent's own classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Telrario.Stubs.IpcPeer
{
    public sealed class IpcPeer : IDisposable
    {
        private readonly Socket _listener;
        private readonly string _path;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Task _loop;

        public IpcPeer(string serverId)
        {
            ServerId = serverId;
            _path = Path.Combine(Path.GetTempPath(), "telrario-" + serverId);
            File.Delete(_path);
            _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            _listener.Bind(new UnixDomainSocketEndPoint(_path));
            _listener.Listen(4);
            _loop = Task.Run(AcceptLoop);
        }

        public string ServerId { get; }

        /// <summary>The paths of the requests received, in order.</summary>
        public List<string> ReceivedPaths { get; } = new List<string>();

        private async Task AcceptLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                Socket client;
                try
                {
                    client = await _listener.AcceptAsync(_stop.Token);
                }
                catch (Exception)
                {
                    return;
                }

                using (client)
                {
                    byte[] frame;
                    while ((frame = await ReadFrame(client)) != null)
                    {
                        await WriteFrame(client, Answer(frame));
                    }
                }
            }
        }

        private byte[] Answer(byte[] frame)
        {
            var request = JsonNode.Parse(frame)!.AsObject();
            var path = (string)request["Path"]!;
            lock (ReceivedPaths)
            {
                ReceivedPaths.Add(path);
            }

            var body = request["body"] is JsonNode b ? Convert.FromBase64String((string)b!) : Array.Empty<byte>();
            int status = 200;
            string content;
            switch (path)
            {
                case "v1/ping":
                    content = "{\"Result\":\"Pong!\"}";
                    break;
                case "v1/echo":
                    var value = (string)JsonNode.Parse(body)!["Value"];
                    content = new JsonObject { ["Result"] = value }.ToJsonString();
                    break;
                case "v1/metadata":
                    content = "{}";
                    break;
                default:
                    status = 404;
                    content = "";
                    break;
            }

            var response = new JsonObject
            {
                ["correlationId"] = (string)request["MessageId"],
                ["StatusCode"] = status,
                ["Headers"] = new JsonObject(),
                ["Content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(content)),
            };
            return Encoding.UTF8.GetBytes(response.ToJsonString());
        }

        private static async Task<byte[]> ReadFrame(Socket socket)
        {
            var header = new byte[4];
            if (!await ReadExactly(socket, header))
            {
                return null;
            }

            var payload = new byte[BitConverter.ToInt32(header, 0)];
            return await ReadExactly(socket, payload) ? payload : null;
        }

        private static async Task<bool> ReadExactly(Socket socket, byte[] buffer)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var n = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, read, buffer.Length - read), SocketFlags.None);
                if (n == 0)
                {
                    return false;
                }

                read += n;
            }

            return true;
        }

        private static async Task WriteFrame(Socket socket, byte[] payload)
        {
            var frame = new byte[4 + payload.Length];
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
            payload.CopyTo(frame, 4);
            await socket.SendAsync(new ArraySegment<byte>(frame), SocketFlags.None);
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Dispose();
            try
            {
                _loop.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
            }

            File.Delete(_path);
        }
    }
}
