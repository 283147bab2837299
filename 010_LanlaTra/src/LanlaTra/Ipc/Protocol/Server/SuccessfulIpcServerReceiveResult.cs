using LanlaTra.Ipc.Protocol.Messages;

namespace LanlaTra.Ipc.Protocol.Server
{
    /// <summary>
    /// A frame that decoded to a request message.
    /// </summary>
    public record SuccessfulIpcServerReceiveResult(IpcRequestMessage Message) : IpcServerReceiveResult;

    /// <summary>
    /// A frame that could not be decoded, with the reason.
    /// </summary>
    public record FailedIpcServerReceiveResult(string Reason) : IpcServerReceiveResult;
}
