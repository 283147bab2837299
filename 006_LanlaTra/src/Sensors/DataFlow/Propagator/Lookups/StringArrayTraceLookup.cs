/*
 * Works like the normal lookup for 'this' and for non-array parameters. When a parameter is a
 * string array, each element is looked up separately, so a trace on any element counts as a trace
 * on that parameter. Found traces go into the tracking context, and the result reports whether
 * PreviousTraces is set.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Lookups
{
  /// <summary>
  /// Like the NormalTraceLookup, but does an additional lookup if the target is a 'string[]'
  /// </summary>
  public class StringArrayTraceLookup : ITraceLookup
  {
    public bool GetPreviousTraces(DataPointer[] sources, ref DataFlowContext context, ref TrackingContext tracking, IAssessContext assessContext)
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
                tracking.ThisObjectTracked = true;
                tracking.AddTrace(trace);
              }
              break;
            }
          case DataPointerType.Parameter:
            {
              var parameter = context.ParamArray[source.ParameterIndex];
              if (parameter is string[] stringParam)
              {
                // Each traced element adds its own trace and calls AddTrackedParameter with the
                // same index. For example, an array of three strings with two traced elements adds
                // two traces and records the index twice.
                for (int j = 0; j < stringParam.Length; j++)
                {
                  var element = stringParam[j];
                  if (assessContext.TraceMap.TryGetValue(element, out AssessTrace trace))
                  {
                    tracking.AddTrace(trace);
                    tracking.AddTrackedParameter(source.ParameterIndex);
                  }
                }
              }
              else
              {
                // Arguments that are not string arrays are looked up directly, the same way as in
                // NormalTraceLookup.
                if (assessContext.TraceMap.TryGetValue(parameter, out AssessTrace trace))
                {
                  tracking.AddTrace(trace);
                  tracking.AddTrackedParameter(source.ParameterIndex);
                }
              }
              break;
            }
          default:
            {
              break;
            }
        }
      }

      return tracking.PreviousTraces != null;
    }
  }
}
