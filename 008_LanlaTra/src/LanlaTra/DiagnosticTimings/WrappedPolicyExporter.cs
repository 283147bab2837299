/*
 * Wraps a PolicyExporter so exporting a policy to the profiler is recorded as a
 * PolicyExporter.ExportPolicyToProfiler step on the current startup profiler, with the policy
 * forwarded unchanged.
 */
using LanlaTra.Policy;
using LanlaTra.Profiler;

namespace LanlaTra.DiagnosticTimings;

public class WrappedPolicyExporter : IPolicyExporter
{
    private readonly PolicyExporter _policyExporter;

    public WrappedPolicyExporter(PolicyExporter policyExporter)
    {
        _policyExporter = policyExporter;
    }

    public void ExportPolicyToProfiler(AgentPolicy policy)
    {
        using (StartupTelrarioMiniProfiler.Current.Step($"{nameof(PolicyExporter)}.{nameof(ExportPolicyToProfiler)}"))
        {
            _policyExporter.ExportPolicyToProfiler(policy);
        }
    }
}
