using DalteNo.Policy.Dataflow;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Checks if the target is null.
  /// </summary>
  public class IgnoreNullTargetCondition : IBeforeTraceLookupCondition
  {
    /// <summary>
    /// A null target cannot serve as a key in the trace map.
    /// </summary>
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
    {
      if (target == null)
        return true;

      return false;
    }
  }
}
