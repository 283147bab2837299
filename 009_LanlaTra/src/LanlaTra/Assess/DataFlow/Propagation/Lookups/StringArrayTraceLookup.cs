/*
 * Looks up prior traces for a rule's sources like the normal lookup, except that a string array
 * parameter is checked element by element rather than as one object. Traces found on elements are
 * recorded with both the parameter index and the element's position, so later steps can tell which
 * array entry carried the data. The result is null when neither the instance, any parameter nor
 * any array element has a trace.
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
        private readonly IAssessContext assessContext;

        public StringArrayTraceLookup(IAssessContext assessContext)
        {
            this.assessContext = assessContext;
        }

        public TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            TrackingContext trackingContext = null;
            for (var i = 0; i < sources.Length; i++)
            {
                var dataPointer = sources[i];
                switch (dataPointer.Type)
                {
                    case DataPointerType.This:
                        if (assessContext.TraceMap.TryGetValue(context.ThisObject, out var instanceTrace) == false)
                        {
                            continue;
                        }
                        if (trackingContext == null)
                        {
                            trackingContext = new TrackingContext();
                        }
                        trackingContext.AddTraceForThis(instanceTrace);
                        continue;

                    case DataPointerType.Parameter:
                        var parameter = context.ParamArray[dataPointer.ParameterIndex];
                        // Anything that is not a string[] is looked up as a single object, as in
                        // the normal lookup; a null argument also takes this branch, because the
                        // type pattern fails on null.
                        if (parameter is string[] stringCollection == false)
                        {
                            if (assessContext.TraceMap.TryGetValue(parameter, out var parameterTrace) == false)
                            {
                                continue;
                            }
                            if (trackingContext == null)
                            {
                                trackingContext = new TrackingContext();
                            }
                            trackingContext.AddTraceForParameter(parameterTrace, dataPointer.ParameterIndex);
                            continue;
                        }
                        // The array object itself is never looked up here, only its elements.
                        for (var j = 0; j < stringCollection.Length; j++)
                        {
                            var stringInArray = stringCollection[j];
                            // Untracked elements are skipped; for {"a", tracked, "c"} only index 1
                            // is added.
                            if (assessContext.TraceMap.TryGetValue(stringInArray, out var stringTrace) == false)
                            {
                                continue;
                            }
                            if (trackingContext == null)
                            {
                                trackingContext = new TrackingContext();
                            }
                            // Argument order differs from AddTraceForParameter: parameter index
                            // first, then the trace, then the element position j.
                            trackingContext.AddTraceForCollectionParameter(dataPointer.ParameterIndex, stringTrace, j);
                        }
                        continue;
                    default:
                        continue;
                }
            }
            return trackingContext;
        }
    }
}
