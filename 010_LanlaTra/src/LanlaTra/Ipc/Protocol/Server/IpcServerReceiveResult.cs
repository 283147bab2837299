/*
 * Outcomes of one server receive; the disconnected case carries no data.
 */
using LanlaTra.Ipc.Protocol.Messages;

#nullable enable

namespace LanlaTra.Ipc.Protocol.Server
{
    public abstract record IpcServerReceiveResult
    {
    }

    public record DisconnectedIpcServerReceiveResult : IpcServerReceiveResult
    {
    }
}
