/*
 * Gathers existing traces for a rule's sources like the normal lookup, but also looks inside
 * string-array arguments. When an argument is a string[], each element is looked up on its own and
 * recorded with both the parameter index and its position in the array. Any other argument is
 * looked up as a single object. The result feeds the same propagation pipeline and is null when no
 * source object is tracked.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Lookups
{
    public class StringArrayTraceLookup : ITraceLookup
    {
        private readonly IAssessContext _assessContext;

        public StringArrayTraceLookup(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        public TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            // Created lazily on the first tracked object, so a call with nothing tracked returns
            // null.
            TrackingContext trackingContext = null;
            for (var i = 0; i < sources.Length; i++)
            {
                var source = sources[i];
                switch (source.Type)
                {
                    case DataPointerType.This:
                        if (_assessContext.TraceMap.TryGetValue(context.ThisObject, out var thisTrace))
                        {
                            if (trackingContext == null)
                            {
                                trackingContext = new TrackingContext();
                            }
                            trackingContext.AddTraceForThis(thisTrace);
                        }
                        continue;
                    case DataPointerType.Parameter:
                    {
                        // The as cast yields null both for a non-array argument and for a null
                        // argument, and both take the single-object path below.
                        var target = context.ParamArray[source.ParameterIndex] as string[];
                        if (target == null)
                        {
                            var obj = context.ParamArray[source.ParameterIndex];
                            if (_assessContext.TraceMap.TryGetValue(obj, out var singleTrace))
                            {
                                if (trackingContext == null)
                                {
                                    trackingContext = new TrackingContext();
                                }
                                trackingContext.AddTraceForParameter(singleTrace, source.ParameterIndex);
                            }
                        }
                        else
                        {
                            // Example: args[1] = {"a", "b", "c"} with only "b" tracked gives one
                            // collection entry for parameter 1 at element index 1. Untracked
                            // elements add nothing, and an empty array adds nothing.
                            for (var j = 0; j < target.Length; j++)
                            {
                                var str = target[j];
                                if (_assessContext.TraceMap.TryGetValue(str, out var strTrace))
                                {
                                    if (trackingContext == null)
                                    {
                                        trackingContext = new TrackingContext();
                                    }
                                    trackingContext.AddTraceForCollectionParameter(source.ParameterIndex, strTrace, j);
                                }
                            }
                        }
                        break;
                    }
                }
            }
            return trackingContext;
        }
    }
}
