namespace LanlaTra.Ipc.Sdk.Models
{
    /// <summary>
    /// Marks a type as the content of an IPC request.
    /// </summary>
    public interface IIpcRequestContent
    {
    }
}
