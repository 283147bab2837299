// Written from its only caller: TypeDiscoveryContainer maps IAgentMiddleWare to OwinAgentMiddleWare as a fallback default.
// Nothing calls a member of either, so neither has one.
namespace LanlaTra.Owin
{
    public interface IAgentMiddleWare
    {
    }

    public class OwinAgentMiddleWare : IAgentMiddleWare
    {
    }
}
