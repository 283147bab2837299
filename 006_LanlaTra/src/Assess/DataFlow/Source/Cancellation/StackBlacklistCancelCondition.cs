/*
 * Cancels a source when the current stack trace matches the rule's blacklist. The stack is fetched
 * through the shared stack trace cache, and the matching itself is done by the rule's blacklist
 * object.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Source.Cancellation;

namespace LanlaTra.Assess.DataFlow.Source.Cancellation
{
    public class StackBlacklistCancelCondition : ISourceCancelCondition
    {
        private readonly IStackTraceCache _stackTraceCache;
        private readonly SourceRule _rule;

        public StackBlacklistCancelCondition(SourceRule rule, IStackTraceCache stackTraceCache)
        {
            _rule = rule;
            _stackTraceCache = stackTraceCache;
        }

        public bool ShouldCancelSource(ref DataflowContext context)
        {
            var stackTrace = context.GetStackTrace(_stackTraceCache);

            return _rule.StackBlacklist.Matches(stackTrace);
        }
    }
}
