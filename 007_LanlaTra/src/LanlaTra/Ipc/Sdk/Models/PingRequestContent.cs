/*
 * Empty request content type with no properties, implementing IIpcRequestContent.
 */
namespace LanlaTra.Ipc.Sdk.Models;

public class PingRequestContent : IIpcRequestContent
{
}
