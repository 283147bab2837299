/*
 * Runs the normal lookup and, only if it found previous traces, also adds the instance's own
 * trace. This keeps the builder's earlier content part of the result.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Lookups
{
  /// <summary>
  /// Like the NormalTraceLookup, but also checks if the 'ThisObject' can be tracked.
  /// </summary>
  public class StringBuilderTraceLookup : NormalTraceLookup
  {
    public override bool GetPreviousTraces(DataPointer[] sources, ref DataFlowContext context, ref TrackingContext tracking, IAssessContext assessContext)
    {
      if (base.GetPreviousTraces(sources, ref context, ref tracking, assessContext))
      {
        if (assessContext.TraceMap.TryGetValue(context.ThisObject, out AssessTrace thisObjectTrace))
        {
          tracking.ThisObjectTracked = true;
          // The trace is added straight to the list the base lookup built, which is non-null here
          // because the base returned true.
          tracking.PreviousTraces.Add(thisObjectTrace);
        }

        return true;
      }

      return false;
    }
  }
}
