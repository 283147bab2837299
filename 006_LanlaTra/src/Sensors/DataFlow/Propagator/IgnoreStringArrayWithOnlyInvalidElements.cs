namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Checks if the string array target has at least one valid element.
  /// </summary>
  public class IgnoreStringArrayWithOnlyInvalidElements : IBeforeTraceLookupCondition
  {
    /// <summary>
    /// Propagation continues only for a string array holding at least one non-empty element; any
    /// other target type is cancelled.
    /// </summary>
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DalteNo.Policy.Dataflow.DataPointer[] sources)
    {
      if (target is string[] asArray)
      {
        for (int i = 0; i < asArray.Length; i++)
        {
          if (!string.IsNullOrEmpty(asArray[i]))
          {
            return false;
          }
        }

        return true;
      }

      return true;
    }
  }
}
