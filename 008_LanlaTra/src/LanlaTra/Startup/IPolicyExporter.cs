using LanlaTra.Policy;

namespace LanlaTra.Startup
{
    public interface IPolicyExporter
    {
        void ExportPolicyToProfiler(AgentPolicy policy);
    }
}
