/*
 * Stores the first update's trace in the thread's trace map under that update's target, replacing
 * any trace already held for the target, so each builder object keeps only its latest trace.
 */
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
namespace LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates
{
	public class StringBuilderTraceMapUpdater : IPropagatorTraceMapUpdater
	{
		public StringBuilderTraceMapUpdater(IThreadDataContainer threadDataContainer)
		{
			this._threadDataContainer = threadDataContainer;
		}

		public void UpdateTraceMap(TraceUpdatePlan plan)
		{
			TraceUpdate traceUpdate = ((plan.Updates != null) ? plan.Updates[0] : null);
			AssessTrace assessTrace = ((traceUpdate != null) ? traceUpdate.Trace : null);
			int? num = ((assessTrace != null) ? new int?(assessTrace.EventsCount) : null);
			// A null count compares false, so a missing update or trace passes this check and is
			// then stopped by the null test below.
			if (num >= PropagationHelper.EventLimit)
			{
				return;
			}
			object obj = ((traceUpdate != null) ? traceUpdate.Target : null);
			if (obj != null && assessTrace != null)
			{
				ITraceMap traceMap = this._threadDataContainer.ThreadData.AssessContext?.TraceMap;
				if (traceMap != null)
				{
					AssessTrace assessTrace2;
					if (traceMap.TryGetValue(obj, out assessTrace2))
					{
						traceMap.Remove(obj);
						traceMap.Add(obj, assessTrace);
						return;
					}
					traceMap.Add(obj, assessTrace);
				}
			}
		}

		private readonly IThreadDataContainer _threadDataContainer;
	}
}
