using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow.Propagator;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Before create trace condition that checks if event limit on previous traces has been reached, or if there are no previous traces.
  /// </summary>
  public class EventLimitReached : IBeforeCreateTraceCondition
  {
    /// <summary>
    /// Cancels when there is nothing to propagate from, or when any earlier trace already holds
    /// EventLimit events or more.
    /// </summary>
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
    {
      // The empty check comes first, so later conditions that read previousTraces[0] can rely on
      // at least one trace existing.
      if (previousTraces.Count == 0 || !PropagationHelper.DoPreviousTracesHaveLessThanEventLimit(previousTraces))
      {
        return true;
      }

      return false;
    }
  }
}
