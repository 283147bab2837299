/*
 * Empty request content type with no properties, implementing IIpcRequestContent.
 */
namespace LanlaTra.Ipc.Sdk.Models;

public class MetadataRequestContent : IIpcRequestContent
{
}
