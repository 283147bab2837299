/*
 * Cancels a source event when the current call stack matches the rule's stack deny list.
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
            // The stack trace is taken from the context through the shared cache, and the rule's
            // deny list decides the match. A match returns true, which cancels the source.
            return _rule.StackDenylist.Matches(context.GetStackTrace(_stackTraceCache));
        }
    }
}
