/*
 * Declares a parameterless factory for IFramingServerListener instances.
 */
namespace LanlaTra.Ipc.Protocol.Server.Framing
{
    public interface IFramingServerListenerFactory
    {
        IFramingServerListener Create();
    }
}
