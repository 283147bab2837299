/*
 * Declares converting IpcMessage types to and from byte arrays.
 */
namespace LanlaTra.Ipc.Protocol.Messages
{
    public interface IIpcMessagesConverter
    {
        byte[] Serialize<T>(T message)
            where T : IpcMessage;

        T Deserialize<T>(byte[] bytes)
            where T : IpcMessage;
    }
}
