// Written from its only caller: TypeDiscoveryContainer maps IOwinAgentActivator to OwinAgentActivator as a fallback default.
// Nothing calls a member of either, so neither has one.
namespace LanlaTra.Owin
{
    public interface IOwinAgentActivator
    {
    }

    public class OwinAgentActivator : IOwinAgentActivator
    {
    }
}
