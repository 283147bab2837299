/*
 * Declares exporting an AgentPolicy to the profiler.
 */
using LanlaTra.Instrumentation.Policy;

namespace LanlaTra.Instrumentation.Profiler
{
    public interface IPolicyExporter
    {
        void ExportPolicyToProfiler(AgentPolicy policy);
    }
}
