/*
 * Cancels a source whenever the current stack trace matches the rule's stack blacklist.
 */
using DalteNo.Policy.Dataflow;


namespace LanlaTra.Sensors.DataFlow.Source
{
    public class StackBlacklistCancelCondition : ISourceCancelCondition
    {
        public bool ShouldCancelSource(SourceRule rule, ref DataFlowContext context)
        {
            return rule.StackBlacklist.Matches(context.StackTrace);
        }
    }
}
