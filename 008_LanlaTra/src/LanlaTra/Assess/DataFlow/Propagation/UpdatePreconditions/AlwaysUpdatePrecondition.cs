/*
 * Lets every trace update through, whatever the plan holds, including an empty one.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Assess.DataFlow.Propagation.UpdatePreconditions
{
	public class AlwaysUpdatePrecondition : ITraceUpdatePrecondition
	{
		public bool ShouldUpdate(TraceUpdatePlan plan)
		{
			return true;
		}
	}
}
