namespace LanlaTra.Ipc.Sdk.Models
{
    /// <summary>
    /// Marks a type as the content of an IPC response.
    /// </summary>
    public interface IIpcResponseContent
    {
    }
}
