using DalteNo.Policy.Dataflow;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Checks if the return string for a object2Return is the same string object as it's 'this' object.
  /// </summary>
  public class IgnoreUnchangedStringForStringO2R : IBeforeTraceLookupCondition
  {
    /// <summary>
    /// Cancels when the call returned the same instance as 'this', which is already tracked; two
    /// nulls also count as the same.
    /// </summary>
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
    {
      var thisStr = context.ThisObject as string;
      var returnStr = context.ReturnObject as string;

      if (ReferenceEquals(thisStr, returnStr))
        return true;

      return false;
    }
  }
}
