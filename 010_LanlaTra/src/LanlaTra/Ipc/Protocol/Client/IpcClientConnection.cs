/*
 * Wraps a connected framing client so callers exchange typed messages: each request is serialized
 * into one frame, and each frame read back is deserialized as a response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Ipc.Protocol.Client.Framing;
using LanlaTra.Ipc.Protocol.Messages;

namespace LanlaTra.Ipc.Protocol.Client
{
    public class IpcClientConnection : IIpcClientConnection, IDisposable
    {
        private readonly IFramingClient _client;
        private readonly IIpcMessagesConverter _converter;

        public IpcClientConnection(IFramingClient client, IIpcMessagesConverter converter)
        {
            _client = client;
            _converter = converter;
        }

        public Task Write(IpcRequestMessage request, CancellationToken tokenSourceToken)
        {
            var data = _converter.Serialize(request);
            return _client.WriteFrame(data, tokenSourceToken);
        }

        /// <summary>
        /// Each call reads exactly one frame, and nothing here matches responses to requests, so
        /// callers must keep reads and writes in order.
        /// </summary>
        public async Task<IpcResponseMessage> Read(CancellationToken tokenSourceToken)
        {
            var data = await _client.ReadFrame(tokenSourceToken);
            return _converter.Deserialize<IpcResponseMessage>(data);
        }

        /// <summary>
        /// Disposing the connection closes the underlying framing client it was handed on creation.
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
