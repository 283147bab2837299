/*
 * Declares a disposable server-side connection exposing its connected state and exchanging whole
 * frames as byte arrays, with optional cancellation.
 */
namespace LanlaTra.Ipc.Protocol.Server.Framing
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IFramingServerConnection : IDisposable
    {
        bool IsConnected { get; }

        Task<byte[]> ReadFrame(CancellationToken cancellationToken = default);
        Task WriteFrame(byte[] bytes, CancellationToken cancellationToken = default);

    }
}
