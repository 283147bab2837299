/*
 * Blocks the whole update if the top event of any planned trace has a stack that the rule's deny
 * list matches. Traces with no top event are skipped, and an empty plan is allowed.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Policy;

namespace LanlaTra.Assess.DataFlow.Propagation.UpdatePreconditions
{
	public class StackDenyListPrecondition : ITraceUpdatePrecondition
	{
		private readonly DataFlowRule _rule;

		public StackDenyListPrecondition(DataFlowRule rule)
		{
			_rule = rule;
		}

		public bool ShouldUpdate(TraceUpdatePlan plan)
		{
			for (int i = 0; i < plan.Updates.Count; i++)
			{
				var topEvent = plan.Updates[i].Trace.TopEvent;
				if (topEvent == null)
				{
					continue;
				}
				if (_rule.StackDenyList.Matches(topEvent.Stack))
				{
					return false;
				}
			}
			return true;
		}
	}
}
