/*
 * Trace lookup that also looks inside string array arguments. When a parameter's value is a
 * string[], each element is looked up separately and recorded with its element index. The receiver
 * and all other parameters are looked up directly, as in the normal lookup. The trace map is read
 * once up front, and null is returned if it is absent or if no source has a trace.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Lookups
{
    public class StringArrayTraceLookup : ITraceLookup
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public StringArrayTraceLookup(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public TrackingContext GetPreviousTraces(ref DataflowContext context, DataPointer[] sources)
        {
            TrackingContext trackingContext = null;
            // Reading the map once before the loop means a missing assess context returns null
            // before any source is examined.
            ITraceMap traceMap =
                _threadDataContainer.ThreadData.AssessContext?.TraceMap;
            if (traceMap == null)
            {
                return trackingContext;
            }

            for (var i = 0; i < sources.Length; i++)
            {
                var source = sources[i];

                if (source.Type == DataPointerType.ThisObject)
                {
                    if (!traceMap.TryGetValue(context.ThisObject, out AssessTrace previousTrace))
                    {
                        continue;
                    }

                    if (trackingContext == null)
                    {
                        trackingContext = new TrackingContext();
                    }

                    trackingContext.AddTraceForThis(previousTrace);
                }
                else if (source.Type == DataPointerType.Parameter)
                {
                    // A null argument is not a string[], so it falls to the direct lookup in the
                    // else branch.
                    object paramValue = context.ParamArray[source.ParameterIndex];

                    //Special case for string array parameters.
                    if (paramValue is string[] stringArray)
                    {
                        // Example: for an argument like new[] {"a", tainted, "b"}, only element 1
                        // has a trace, so one entry is added with the parameter index and element
                        // index 1. An array with no traced element adds nothing, leaving the
                        // context null if nothing else matched.
                        for (var j = 0; j < stringArray.Length; j++)
                        {
                            var stringVal = stringArray[j];
                            if (traceMap == null)
                            {
                                continue;
                            }

                            if (!traceMap.TryGetValue(stringVal, out AssessTrace previousTrace))
                            {
                                continue;
                            }

                            if (trackingContext == null)
                            {
                                trackingContext = new TrackingContext();
                            }

                            // Argument order here is parameter index, trace, element index, unlike
                            // AddTraceForParameter, which takes the trace first.
                            trackingContext.AddTraceForCollectionParameter(source.ParameterIndex, previousTrace, j);
                        }
                    }
                    else
                    {
                        if (traceMap == null)
                        {
                            continue;
                        }

                        if (!traceMap.TryGetValue(paramValue, out AssessTrace previousTrace))
                        {
                            continue;
                        }

                        if (trackingContext == null)
                        {
                            trackingContext = new TrackingContext();
                        }

                        trackingContext.AddTraceForParameter(previousTrace, source.ParameterIndex);
                    }
                }
            }

            return trackingContext;
        }
    }
}
