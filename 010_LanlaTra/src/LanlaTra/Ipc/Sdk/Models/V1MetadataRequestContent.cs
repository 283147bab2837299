/*
 * Metadata request payload; it has no members, so its type alone identifies the request.
 */
namespace LanlaTra.Ipc.Sdk.Models
{
    public class V1MetadataRequestContent: IIpcRequestContent
    {
    }
}
