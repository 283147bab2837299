/*
 * Cancels source event creation when the rule's stack blacklist matches the stack trace captured
 * in the data-flow context.
 */
namespace LanlaTra.DataFlow
{
    using LanlaTra.Sensors;
    using DalteNo.Policy;

    public class StackBlacklistCancelCondition : ISourceCancelCondition
    {
        public bool ShouldCancelSource(SourceRule rule, ref DataFlowContext context)
        {
            return rule.StackBlacklist.Matches(context.StackTrace);
        }
    }
}
