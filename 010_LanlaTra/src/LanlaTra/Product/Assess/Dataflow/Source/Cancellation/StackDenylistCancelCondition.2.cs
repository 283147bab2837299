/*
 * Cancels a source when the current call stack matches the rule's stack deny list.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Logging;

namespace LanlaTra.Product.Assess.DataFlow.Source.Cancellation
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

        public bool ShouldCancelSource(ref DataFlowContext context)
        {
            // The stack is obtained through the context with the shared cache, and the deny list
            // decides what counts as a match.
            var callStack = context.GetStackTrace(_stackTraceCache);
            return _rule.StackDenylist.Matches(callStack);
        }
    }
}
