/*
 * Response content holding one nullable string result, implementing IIpcResponseContent.
 */
namespace LanlaTra.Ipc.Sdk.Models;

public class PingResponseContent : IIpcResponseContent
{
    public string? Result { get; set; }
}
