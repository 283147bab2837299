using DalteNo.Policy.Dataflow;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Checks if the return string for a param2Return is the same string object as its source parameter.
  /// </summary>
  public class IgnoreUnchangedStringForStringP2R : IBeforeTraceLookupCondition
  {
    private int _parameterIndex;

    public IgnoreUnchangedStringForStringP2R(int parameterIndex)
    {
      _parameterIndex = parameterIndex;
    }

    /// <summary>
    /// Same rule as the O2R variant, but compared against the configured parameter; the index must
    /// be within ParamArray.
    /// </summary>
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
    {
      var thisStr = context.ParamArray[_parameterIndex] as string;
      var returnStr = context.ReturnObject as string;

      if (ReferenceEquals(thisStr, returnStr))
        return true;

      return false;
    }
  }
}
