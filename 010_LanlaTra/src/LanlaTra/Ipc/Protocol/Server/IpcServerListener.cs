/*
 * Creates a single framing listener when constructed and wraps each accepted framed connection in
 * an IpcServerConnection that shares this listener's converter. Disposing the listener does not
 * dispose connections already returned by Accept.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Ipc.Protocol.Messages;
using LanlaTra.Ipc.Protocol.Server.Framing;

namespace LanlaTra.Ipc.Protocol.Server
{
    public class IpcServerListener : IDisposable
    {
        private readonly IIpcMessagesConverter _converter;
        private readonly IFramingServerListener _listener;

        public string ServerId { get { return _listener.ServerId; } }

        public IpcServerListener(IIpcMessagesConverter converter, IFramingServerListenerFactory listenerFactory)
        {
            _converter = converter;
            _listener = listenerFactory.Create();
        }

        public async Task<IpcServerConnection> Accept(CancellationToken cancellationToken = default)
        {
            // Waits until a client connects or the token is cancelled.
            var connection = await _listener.Accept(cancellationToken);

            return new IpcServerConnection(_converter, connection);
        }

        public void Dispose()
        {
            _listener.Dispose();
        }
    }
}
