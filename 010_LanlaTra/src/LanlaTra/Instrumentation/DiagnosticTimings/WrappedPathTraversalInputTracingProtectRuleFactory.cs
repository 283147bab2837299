/*
 * Builds a timing decorator around a given path traversal rule, passing along the stored tracker
 * and configuration so the wrapper reads the flags itself. Create returns a new wrapper even when
 * timing is disabled.
 */
using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedPathTraversalInputTracingProtectRuleFactory
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IConfiguration _config;

        public WrappedPathTraversalInputTracingProtectRuleFactory(IPerformanceTracker performanceTracker, IConfiguration config)
        {
            _performanceTracker = performanceTracker;
            _config = config;
        }
    
        public IPathTraversalInputTracingProtectRule Create(IPathTraversalInputTracingProtectRule rule)
        {
            return new WrappedPathTraversalInputTracingProtectRule(_performanceTracker, _config, rule);
        }
    }
}
