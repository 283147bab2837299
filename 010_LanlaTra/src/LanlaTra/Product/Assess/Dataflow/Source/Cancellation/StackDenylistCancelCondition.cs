/*
 * Cancels a source when the rule's stack deny list matches the current call stack.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Source.Cancellation
{
    public class StackDenylistCancelCondition : ISourceCancelCondition
    {
        private readonly IStackTraceCache _stackTraceCache;
        private readonly SourceRule _rule;

        public StackDenylistCancelCondition(SourceRule rule, IStackTraceCache stackTraceCache)
        {
            _rule = rule;
            _stackTraceCache = stackTraceCache;
        }

        public bool ShouldCancelSource(ref DataflowContext context)
        {
            // The stack comes through the shared cache, so several conditions on one call can
            // reuse the same trace.
            return _rule.StackDenylist.Matches(context.GetStackTrace(_stackTraceCache));
        }
    }
}
