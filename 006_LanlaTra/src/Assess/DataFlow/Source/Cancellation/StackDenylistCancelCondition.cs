/*
 * Decides whether a source event is cancelled by matching the current call stack against the
 * rule's stack denylist. ShouldCancelSource gets the stack trace from the context through the
 * shared stack trace cache, and a match returns true, which cancels the source.
 */
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Cancellation
    {
    public class StackDenylistCancelCondition : ISourceCancelCondition
    {
        private readonly IStackTraceCache    _stackTraceCache;
        private readonly SourceRule          _rule;

        public StackDenylistCancelCondition(SourceRule       rule,
                                            IStackTraceCache stackTraceCache)
        {
            _rule            = rule;
            _stackTraceCache = stackTraceCache;
        }

        public bool ShouldCancelSource(ref DataFlowContext context)
        {
            return _rule.StackDenylist.Matches(context.GetStackTrace(_stackTraceCache));
        }
    }
}
