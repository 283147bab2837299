using DalteNo.Policy.Dataflow;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  public class CancelOnTrueBoolReturn : IBeforeTraceLookupCondition
  {
    /// <summary>
    /// Propagation is cancelled when the method returns true; false and non-bool returns
    /// continue.
    /// </summary>
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
    {
      if (context.ReturnObject != null)
      {
        if (context.ReturnObject is bool)
        {
          if ((bool)context.ReturnObject == true)
          {
            return true;
          }
        }
      }

      return false;
    }
  }
}
