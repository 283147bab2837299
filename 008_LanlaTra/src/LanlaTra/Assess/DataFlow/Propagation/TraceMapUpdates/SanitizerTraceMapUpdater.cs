/*
 * Writes only the first planned trace into the shared trace map, replacing any trace the target
 * already had. The plan must hold at least one update.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
	public class SanitizerTraceMapUpdater : IPropagatorTraceMapUpdater
	{
		private readonly IAssessContext _assessContext;

		public SanitizerTraceMapUpdater(IAssessContext assessContext)
		{
			_assessContext = assessContext;
		}

		public void UpdateTraceMap(TraceUpdatePlan plan)
		{
			TraceUpdate update = plan.Updates[0];
			if (!_assessContext.TraceMap.TryGetValue(update.Target, out AssessTrace _))
			{
				_assessContext.TraceMap.Add(update.Target, update.Trace);
				return;
			}
			// Removing before adding makes the new trace overwrite the old entry instead of being
			// skipped.
			_assessContext.TraceMap.Remove(update.Target);
			_assessContext.TraceMap.Add(update.Target, update.Trace);
		}
	}
}
