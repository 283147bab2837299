/*
 * Wraps path traversal semantic file-security-bypass rules, passing each wrapper the performance
 * tracker and configuration given to the constructor, and returns it under the same rule
 * interface.
 */
using DalteNo.Configurations;
using LanlaTra.Framework.Manager;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Telemetry.Performance;
using LanlaTra.Telemetry.Performance.Attack;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedPathTraversalSemanticFileSecurityBypassProtectRuleFactory
    {
        /// <summary>
        /// Assigned once and shared by every wrapper Create builds.
        /// </summary>
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IConfiguration _config;
        public WrappedPathTraversalSemanticFileSecurityBypassProtectRuleFactory(
            IPerformanceTracker performanceTracker,
            IConfiguration config
        )
        {
            _performanceTracker = performanceTracker;
            _config = config;
        }

        public IPathTraversalSemanticFileSecurityBypassProtectRule Create(IPathTraversalSemanticFileSecurityBypassProtectRule rule)
        {
            // Each call returns a new wrapper, so wrapping a returned wrapper again nests it.
            return new WrappedPathTraversalSemanticFileSecurityBypassProtectRule(_performanceTracker, _config, rule);
        }
    }
}
