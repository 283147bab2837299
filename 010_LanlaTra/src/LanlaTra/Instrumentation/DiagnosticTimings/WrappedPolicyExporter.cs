/*
 * Times policy export in a startup profiler step named PolicyExporter.ExportPolicyToProfiler and
 * passes the policy unchanged to the wrapped exporter. The step closes when the export returns or
 * throws.
 */
using DalteNo.DiagnosticTimings;
using StackExchange.Profiling;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Profiler;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedPolicyExporter : IPolicyExporter
    {
        private readonly PolicyExporter _policyExporter;

        public WrappedPolicyExporter(PolicyExporter policyExporter)
        {
            _policyExporter = policyExporter;
        }

        public void ExportPolicyToProfiler(AgentPolicy policy)
        {
            using (StartupTelrarioMiniProfiler.Current.Step("PolicyExporter.ExportPolicyToProfiler"))
            {
                _policyExporter.ExportPolicyToProfiler(policy);
            }
        }
    }
}
