using LanlaTra.Instrumentation.Policy;

namespace LanlaTra.Instrumentation.Profiler
{
    /// <summary>
    /// The policy must be exported before the profiler can apply the instrumentation.
    /// </summary>
    public interface IPolicyExporter
    {
        /// <summary>
        /// Exports the policy to the profiler for later applying instrumentation.
        /// </summary>
        void ExportPolicyToProfiler(AgentPolicy policy);
    }
}
