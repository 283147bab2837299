using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Checks if the destination is an interned string.
  /// Interned strings don't expose appropriate semantics for identity-mapping.
  /// </summary>
  public class IgnoreInternedStrings : IBeforeCreateTraceCondition
  {
    /// <summary>
    /// Interned strings are shared across the process, so mapping a trace to one would tag every
    /// use of that literal.
    /// </summary>
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
    {
      if (target is string targetAsString && string.IsInterned(targetAsString) != null)
        return true;

      return false;
    }
  }
}
