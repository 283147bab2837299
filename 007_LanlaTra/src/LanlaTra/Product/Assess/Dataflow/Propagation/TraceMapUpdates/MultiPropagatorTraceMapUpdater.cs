/*
 * Writes every update in a plan into the current thread's trace map, adding a target only if it
 * has no trace yet, so existing traces are never overwritten. Nothing happens when the thread has
 * no assess context or trace map. Updates is indexed without a null check, so plans must carry a
 * list.
 */
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;

public class MultiPropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
{
    private readonly IThreadDataContainer _threadDataContainer;

    public MultiPropagatorTraceMapUpdater(IThreadDataContainer threadDataContainer)
    {
        _threadDataContainer = threadDataContainer;
    }

    public void UpdateTraceMap(TraceUpdatePlan plan)
    {
        TraceUpdate update;

        var assessContext = _threadDataContainer.ThreadData.AssessContext;

        ITraceMap? traceMap = assessContext?.TraceMap;
        if (traceMap == null)
        {
            return;
        }

        for (var i = 0; i < plan.Updates!.Count; i++)
        {
            update = plan.Updates[i];

            if (!traceMap.TryGetValue(update.Target, out _))
            {
                traceMap.Add(update.Target, update.Trace);
            }
        }
    }
}
