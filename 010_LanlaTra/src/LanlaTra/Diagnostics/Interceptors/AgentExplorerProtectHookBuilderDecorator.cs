using LanlaTra.Diagnostics.Features;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;

namespace LanlaTra.Diagnostics.Interceptors
{
    /// <summary>
    /// Wraps each enter handler the inner hook builder gives, so that every entry into a protected
    /// method is counted as an observed sink of the rule's kind.
    /// </summary>
    public class AgentExplorerProtectHookBuilderDecorator : IProtectHookBuilder
    {
        private readonly IProtectHookBuilder _inner;
        private readonly AgentExplorerStatistics _statistics;

        public AgentExplorerProtectHookBuilderDecorator(IProtectHookBuilder inner, AgentExplorerStatistics statistics)
        {
            _inner = inner;
            _statistics = statistics;
        }

        /// <summary>
        /// A rule the inner builder has no handler for stays null, so callers still skip it.
        /// </summary>
        public IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule)
        {
            var handler = _inner.GetMethodEnterHandlerForRule(rule);
            return handler == null ? null : new SinkCountingEnter(handler, GetSinkType(rule.Name), _statistics);
        }

        public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule)
        {
            return _inner.GetMethodLeaveHandlerForRule(rule);
        }

        /// <summary>
        /// Follows the rule names the common hook builder hands out handlers for.
        /// </summary>
        private static ProtectFeature.SinkType GetSinkType(string ruleName)
        {
            switch (ruleName)
            {
                case "cmd-injection":
                    return ProtectFeature.SinkType.ProcessStart;
                case "path-traversal":
                case "path-traversal-12":
                    return ProtectFeature.SinkType.FileOperation;
                case "sql-injection":
                case "EntityFrameworkUnsafeMethodEnter":
                    return ProtectFeature.SinkType.DatabaseQuery;
                case "telerik-upload":
                    return ProtectFeature.SinkType.FileUpload;
                default:
                    return ruleName != null && ruleName.StartsWith("des-")
                        ? ProtectFeature.SinkType.Deserialization
                        : ProtectFeature.SinkType.Unknown;
            }
        }

        private class SinkCountingEnter : IMethodEnter
        {
            private readonly IMethodEnter _inner;
            private readonly ProtectFeature.SinkType _sinkType;
            private readonly AgentExplorerStatistics _statistics;

            public SinkCountingEnter(IMethodEnter inner, ProtectFeature.SinkType sinkType, AgentExplorerStatistics statistics)
            {
                _inner = inner;
                _sinkType = sinkType;
                _statistics = statistics;
            }

            public void Enter(ref DataflowContext context)
            {
                try
                {
                    _inner.Enter(ref context);
                }
                finally
                {
                    _statistics.Protect.SinkObserved(_sinkType);
                }
            }
        }
    }
}
