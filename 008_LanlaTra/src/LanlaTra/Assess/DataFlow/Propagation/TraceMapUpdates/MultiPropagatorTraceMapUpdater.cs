/*
 * Copies each planned trace into the shared trace map but keeps any trace a target already has.
 * When two updates in one plan share a target, the first one added wins.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
	public class MultiPropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
	{
		private readonly IAssessContext _assessContext;

		public MultiPropagatorTraceMapUpdater(IAssessContext assessContext)
		{
			_assessContext = assessContext;
		}

		public void UpdateTraceMap(TraceUpdatePlan plan)
		{
			for (int i = 0; i < plan.Updates.Count; i++)
			{
				var update = plan.Updates[i];
				if (_assessContext.TraceMap.TryGetValue(update.Target, out AssessTrace _))
				{
					continue;
				}
				_assessContext.TraceMap.Add(update.Target, update.Trace);
			}
		}
	}
}
