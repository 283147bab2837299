/*
 * Cancels a source when the current stack trace matches the rule's stack blacklist.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Cancellation
{
    public class StackBlacklistCancelCondition : ISourceCancelCondition
    {
        private readonly IStackTraceCache stackTraceCache;
        private readonly SourceRule rule;

        public StackBlacklistCancelCondition(SourceRule rule, IStackTraceCache stackTraceCache)
        {
            this.rule = rule;
            this.stackTraceCache = stackTraceCache;
        }

        public bool ShouldCancelSource(ref DataFlowContext context)
        {
            // The stack is obtained through the context using the shared cache; the matching
            // itself is left to the rule's blacklist.
            return rule.StackBlacklist.Matches(context.GetStackTrace(stackTraceCache));
        }
    }
}
