/*
 * Strategies for recording newly created traces in the trace map after a propagation step. The
 * single and multi updaters add entries only for targets not yet mapped, so an existing trace is
 * kept. The StringBuilder and sanitizer updaters replace an existing entry by removing it and
 * adding it again. The last updater leaves the map alone.
 */
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.TeamServerMessages.GlobalApplicationState;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;
using System.Collections.Generic;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  public class SinglePropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
  {
    public void UpdateTraceMap(ref TrackingContext tracking, object target, IAssessContext assessContext)
    {
      var newTrace = tracking.NewTrace;
      // An existing entry for the target wins, and the new trace is not stored.
      if (!assessContext.TraceMap.TryGetValue(target, out AssessTrace previousTrace))
        assessContext.TraceMap.Add(target, newTrace);
    }
  }

  public class MultiPropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
  {
    public void UpdateTraceMap(ref TrackingContext tracking, object target, IAssessContext assessContext)
    {
      // If either list is null, the update is skipped entirely.
      if (tracking.Targets == null)
        return;

      if (tracking.NewTraces == null)
        return;

      // Targets and NewTraces are paired by index, so NewTraces needs at least as many entries as
      // Targets.
      for (int i = 0; i < tracking.Targets.Count; i++)
      {
        var target2 = tracking.Targets[i];
        var newTrace = tracking.NewTraces[i];
        if (!assessContext.TraceMap.TryGetValue(target2, out AssessTrace previousTrace))
          assessContext.TraceMap.Add(target2, newTrace);
      }
    }
  }

  /// <summary>
  /// Removes the target from the tracemap, then adds it back.
  /// This has the effect of moving the item to the end of a list, refreshing its eligibility for cache eviction.
  /// </summary>
  public class StringBuilderTraceMapUpdater : IPropagatorTraceMapUpdater
  {
    public void UpdateTraceMap(ref TrackingContext tracking, object target, IAssessContext assessContext)
    {
      var newTrace = tracking.NewTrace;
      // A trace at or past the 100-event limit is not stored, so the target keeps its old entry,
      // if it has one.
      if (newTrace.Events.Count >= PropagationHelper.EventLimit)
        return;

      if (assessContext.TraceMap.TryGetValue(target, out AssessTrace previousTrace))
      {
        assessContext.TraceMap.Remove(target);
        assessContext.TraceMap.Add(target, newTrace);
      }
      else
      {
        assessContext.TraceMap.Add(target, newTrace);
      }
    }
  }

  /// <summary>
  /// Like the StringBuilderTraceMapUpdater, but replaces the target's trace regardless of the event limit.
  /// </summary>
  public class SanitizerTraceMapUpdater : IPropagatorTraceMapUpdater
  {
    public void UpdateTraceMap(ref TrackingContext tracking, object target, IAssessContext assessContext)
    {
      var newTrace = tracking.NewTrace;

      if (assessContext.TraceMap.TryGetValue(target, out AssessTrace previousTrace))
      {
        assessContext.TraceMap.Remove(target);
        assessContext.TraceMap.Add(target, newTrace);
      }
      else
      {
        assessContext.TraceMap.Add(target, newTrace);
      }
    }
  }

  /// <summary>
  /// Leaves the trace map unchanged, so later lookups on the target see whatever entry it already
  /// had.
  /// </summary>
  public class DoNothingMapUpdater : IPropagatorTraceMapUpdater
  {
    public void UpdateTraceMap(ref TrackingContext tracking, object target, IAssessContext assessContext)
    {
    }
  }
}
