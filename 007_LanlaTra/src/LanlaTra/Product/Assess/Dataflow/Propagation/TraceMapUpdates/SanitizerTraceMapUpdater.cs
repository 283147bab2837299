/*
 * Writes only the first update of a plan into the current thread's trace map. It removes any trace
 * already stored for that target first, so the new trace replaces the old one. Plans with no list,
 * a null first update or a null target are left alone, as are threads without an assess context or
 * trace map.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using NLog;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;

public class SanitizerTraceMapUpdater : IPropagatorTraceMapUpdater
{
    private readonly IThreadDataContainer _threadDataContainer;

    public SanitizerTraceMapUpdater(IThreadDataContainer threadDataContainer)
    {
        _threadDataContainer = threadDataContainer;
    }

    public void UpdateTraceMap(TraceUpdatePlan plan)
    {
        List<TraceUpdate>? updates = plan.Updates;
        TraceUpdate? update = updates != null ? updates[0] : null;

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

        if (traceMap.TryGetValue(update.Target, out _))
        {
            traceMap.Remove(update.Target);
        }

        traceMap.Add(update.Target, update.Trace);
    }
}
