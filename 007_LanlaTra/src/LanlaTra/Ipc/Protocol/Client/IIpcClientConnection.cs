/*
 * Declares a disposable connection that writes typed request messages and reads typed response
 * messages, each call cancellable.
 */
namespace LanlaTra.Ipc.Protocol.Client
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Messages;

    public interface IIpcClientConnection : IDisposable
    {
        Task Write(IpcRequestMessage request, CancellationToken tokenSourceToken);
        Task<IpcResponseMessage> Read(CancellationToken tokenSourceToken);
    }
}
