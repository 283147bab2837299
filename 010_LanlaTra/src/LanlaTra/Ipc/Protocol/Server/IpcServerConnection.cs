/*
 * Turns one framed connection into a request/response channel: each incoming frame is deserialized
 * into a request message and each response is serialized into one outgoing frame. Receive reports
 * its outcome as a result object: an empty frame means disconnected, and a converter that returns
 * null or throws gives a failed result. Dispose closes the underlying connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Ipc.Protocol.Messages;
using LanlaTra.Ipc.Protocol.Server.Framing;

namespace LanlaTra.Ipc.Protocol.Server
{
    public class IpcServerConnection : IDisposable
    {
        private readonly IIpcMessagesConverter _converter;
        private readonly IFramingServerConnection _connection;

        public bool IsConnected { get { return _connection.IsConnected; } }

        public IpcServerConnection(IIpcMessagesConverter converter, IFramingServerConnection connection)
        {
            _converter = converter;
            _connection = connection;
        }

        public async Task<IpcServerReceiveResult> Receive(CancellationToken cancellationToken = default)
        {
            var frame = await _connection.ReadFrame(cancellationToken);

            // If frame length (number of octets) is zero, the connection is disconnected.
            if (frame.Length <= 0)
            {
                return new DisconnectedIpcServerReceiveResult();
            }

            // Converter exceptions are caught and reduced to the exception's type name, so bad
            // payloads yield a failed result; errors from ReadFrame above are not caught here.
            try
            {
                var requestMessage = _converter.Deserialize<IpcRequestMessage>(frame);
                // A null result counts as failure and records the frame size, e.g. a 12-byte frame
                // gives "Deserialization failed with message of 12 bytes."
                if (requestMessage == null)
                {
                    return new FailedIpcServerReceiveResult($"Deserialization failed with message of {frame.Length} bytes.");
                }

                return new SuccessfulIpcServerReceiveResult(requestMessage);
            }
            catch (Exception ex)
            {
                return new FailedIpcServerReceiveResult("Exception " + ex.GetType().FullName + " was thrown.");
            }
        }

        public async Task Send(IpcResponseMessage response, CancellationToken cancellationToken = default)
        {
            var frame = _converter.Serialize(response);

            // One response is always written as exactly one frame, matching Receive's
            // one-request-per-frame reading.
            await _connection.WriteFrame(frame, cancellationToken);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
