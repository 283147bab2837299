/*
 * Ping request payload; it has no members, so its type alone identifies it.
 */
namespace LanlaTra.Ipc.Sdk.Models
{
    public class V1PingRequestContent: IIpcRequestContent
    {
        
    }
}
