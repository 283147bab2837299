using DalteNo.Policy.Dataflow;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  public class CancelOnTrueBoolReturn : IBeforeTraceLookupCondition
  {
    /// <summary>
    /// Despite the class name, propagation is cancelled when the method returns false; true and
    /// non-bool returns continue.
    /// </summary>
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
    {
      if (context.ReturnObject != null)
      {
        if (context.ReturnObject is bool)
        {
          if ((bool)context.ReturnObject == false)
          {
            return true;
          }
        }
      }

      return false;
    }
  }
}
