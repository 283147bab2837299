/*
 * Wraps a PolicyProvider so GetPolicy is measured through StepIf, passed 10 rather than a plain
 * Step, on the current startup profiler. The wrapped provider's policy is returned as is.
 */
using LanlaTra.Policy;
using LanlaTra.Startup;

namespace LanlaTra.DiagnosticTimings;

public class WrappedPolicyProvider: IPolicyProvider
{
    private readonly PolicyProvider _policyProvider;

    public WrappedPolicyProvider(PolicyProvider policyProvider)
    {
        _policyProvider = policyProvider;
    }

    public AgentPolicy GetPolicy()
    {
        using (StartupTelrarioMiniProfiler.Current.StepIf($"{nameof(PolicyProvider)}.{nameof(GetPolicy)}", 10))
        {
            return _policyProvider.GetPolicy();
        }
    }
}
