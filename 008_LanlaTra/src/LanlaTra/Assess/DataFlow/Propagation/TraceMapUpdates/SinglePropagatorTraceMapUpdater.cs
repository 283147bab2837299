/*
 * Adds only the first planned trace, and only if its target has no trace yet, so an earlier trace
 * always stays. The plan must hold at least one update.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
	public class SinglePropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
	{
		private readonly IAssessContext _assessContext;

		public SinglePropagatorTraceMapUpdater(IAssessContext assessContext)
		{
			_assessContext = assessContext;
		}

		public void UpdateTraceMap(TraceUpdatePlan plan)
		{
			TraceUpdate update = plan.Updates[0];
			if (!_assessContext.TraceMap.TryGetValue(update.Target, out AssessTrace _))
			{
				_assessContext.TraceMap.Add(update.Target, update.Trace);
			}
		}
	}
}
