using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Checks if the input is a numeric server variable, and the target data is a string.
  /// </summary>
  public class IgnoreNumericServerVariablesForString : IBeforeCreateTraceCondition
  {
    private static Regex _aspnetRemoveHeaders = new Regex("^[0-9]+$", RegexOptions.Compiled);

    /// <summary>
    /// Cancels when the source is server variables and the target is a string made only of digits,
    /// such as "443"; "44a" and "" do not match.
    /// </summary>
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
    {
      var sourceType = previousTraces[0].TopEvent.InputOriginSourceType;

      if (sourceType == InputOriginSourceType.ServerVariables)
      {
        if (target is string targetAsString)
        {
          if (_aspnetRemoveHeaders.IsMatch(targetAsString))
            return true;
        }
      }

      return false;
    }
  }
}
