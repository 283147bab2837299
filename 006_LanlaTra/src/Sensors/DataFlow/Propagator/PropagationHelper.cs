using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  public static class PropagationHelper
  {
    /// <summary>
    /// Number of events after which tracking of the trace will stop.
    /// </summary>
    public static readonly int EventLimit = 100;

    /// <summary>
    /// Checks if every trace in the list has fewer events than the EventLimit value.
    /// </summary>
    public static bool DoPreviousTracesHaveLessThanEventLimit(List<AssessTrace> previousTraces)
    {
      // A single trace at or over the limit fails the whole list; an empty list yields true.
      for (int i = 0; i < previousTraces.Count; i++)
      {
        var count = previousTraces[i].Events.Count;
        var limit = EventLimit;

        if (count >= limit)
          return false;
      }

      return true;
    }
  }
}
