/*
 * Adds the first update of a plan to the current thread's trace map unless that target already has
 * a trace, in which case the existing trace is kept. Later updates are ignored. Updates is indexed
 * directly, so it must be non-null and hold at least one element.
 */
using DalteNo.Logs;
using NLog;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;

public class SinglePropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
{
    private readonly IThreadDataContainer _threadDataContainer;

    public SinglePropagatorTraceMapUpdater(IThreadDataContainer threadDataContainer)
    {
        _threadDataContainer = threadDataContainer;
    }

    public void UpdateTraceMap(TraceUpdatePlan plan)
    {
        var update = plan.Updates![0];
        if (update == null)
        {
            return;
        }

        if (update.Target == null)
        {
            return;
        }

        var assessContext = _threadDataContainer.ThreadData.AssessContext;
        var traceMap = assessContext?.TraceMap;

        if (traceMap == null)
        {
            return;
        }

        if (!traceMap.TryGetValue(update.Target, out _))
        {
            traceMap.Add(update.Target, update.Trace);
        }
    }
}
