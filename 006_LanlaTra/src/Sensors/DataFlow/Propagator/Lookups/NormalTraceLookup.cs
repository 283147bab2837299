/*
 * Collects existing traces for the objects a rule's source pointers refer to and records them in
 * the tracking context that later trace creation reads. A 'This' pointer looks up the instance, a
 * parameter pointer looks up the argument at its index, and other pointer types are skipped.
 */
using System;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Lookups
{
  /// <summary>
  /// The base for many trace lookups. This lookup will find traces for 'This' and 'Parameter[X]' data pointer types.
  /// </summary>
  public class NormalTraceLookup : ITraceLookup
  {
    public virtual bool GetPreviousTraces(DataPointer[] sources, ref DataFlowContext context, ref TrackingContext tracking, IAssessContext assessContext)
    {
      for (var i = 0; i < sources.Length; i++)
      {
        var source = sources[i];

        switch (source.Type)
        {
          case DataPointerType.This:
            {
              if (assessContext.TraceMap.TryGetValue(context.ThisObject, out AssessTrace trace))
              {
                // Only a match on the instance sets this flag; parameter matches record their
                // index instead.
                tracking.ThisObjectTracked = true;
                tracking.AddTrace(trace);
              }
              break;
            }
          case DataPointerType.Parameter:
            {
              if (assessContext.TraceMap.TryGetValue(context.ParamArray[source.ParameterIndex], out AssessTrace trace))
              {
                tracking.AddTrace(trace);
                tracking.AddTrackedParameter(source.ParameterIndex);
              }
              break;
            }
          default:
            {
              break;
            }
        }
      }

      // The result is whether PreviousTraces is non-null. PropagatorAction passes in a
      // default-initialised TrackingContext and runs the create-trace steps only when this is
      // true.
      return tracking.PreviousTraces != null;
    }
  }
}
