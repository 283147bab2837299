/*
 * Forwards GetPolicy to the wrapped provider inside a startup profiler step opened through StepIf
 * with an argument of 10, and returns the provider's policy unchanged.
 */
using DalteNo.DiagnosticTimings;
using StackExchange.Profiling;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Startup;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedPolicyProvider : IPolicyProvider
    {
        private readonly PolicyProvider _policyProvider;

        public WrappedPolicyProvider(PolicyProvider policyProvider)
        {
            _policyProvider = policyProvider;
        }

        public AgentPolicy GetPolicy()
        {
            using (StartupTelrarioMiniProfiler.Current.StepIf("PolicyProvider.GetPolicy", 10))
            {
                return _policyProvider.GetPolicy();
            }
        }
    }
}
