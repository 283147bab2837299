using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Checks if the current target is of 'ServerVariable' policy inputs.
  /// </summary>
  public class IgnoreServerVariableKeys : IBeforeCreateTraceCondition
  {
    /// <summary>
    /// Cancels every propagation whose first previous trace originated from server variables,
    /// whatever the target is.
    /// </summary>
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
    {
      return previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.ServerVariables;
    }
  }
}
