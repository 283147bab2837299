/*
 * Wraps path traversal input-tracing rules: each wrapper receives the stored performance tracker,
 * configuration and the rule, and is returned as the rule interface so callers can use it in the
 * rule's place.
 */
using DalteNo.Configurations;
using LanlaTra.Framework.Manager;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Telemetry.Performance;
using LanlaTra.Telemetry.Performance.Attack;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedPathTraversalInputTracingProtectRuleFactory
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IConfiguration _config;

        public WrappedPathTraversalInputTracingProtectRuleFactory(
            IPerformanceTracker performanceTracker,
            IConfiguration config
        )
        {
            // Neither argument is checked for null; whatever is passed is stored and handed on to
            // every wrapper.
            _performanceTracker = performanceTracker;
            _config = config;
        }

        public IPathTraversalInputTracingProtectRule Create(IPathTraversalInputTracingProtectRule rule)
        {
            return new WrappedPathTraversalInputTracingProtectRule(_performanceTracker, _config, rule);
        }
    }
}
