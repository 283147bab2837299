using DalteNo.Policy.Dataflow;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Checks if the target is an empty string.
  /// </summary>
  public class IgnoreNullOrEmptyStrings : IBeforeTraceLookupCondition
  {
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
    {
      // Non-string targets also cancel, because the "as" cast turns them into null.
      if (string.IsNullOrEmpty(target as string))
        return true;

      return false;
    }
  }
}
