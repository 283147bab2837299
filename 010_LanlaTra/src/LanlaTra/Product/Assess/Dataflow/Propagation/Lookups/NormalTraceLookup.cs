/*
 * Default trace lookup that takes each source pointer and looks up the receiver or the indexed
 * argument directly as a key in the current thread's trace map, recording any trace found. Other
 * pointer types, such as the return value, are ignored. Null is returned when nothing matches.
 * StringBuilderTraceLookup derives from it and reuses ThreadDataContainer.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Lookups
{
    public class NormalTraceLookup : ITraceLookup
    {
        /// <summary>
        /// Protected so subclasses can read the thread's trace map themselves after calling the
        /// base lookup.
        /// </summary>
        protected readonly IThreadDataContainer ThreadDataContainer;

        public NormalTraceLookup(IThreadDataContainer threadDataContainer)
        {
            ThreadDataContainer = threadDataContainer;
        }

        public virtual TrackingContext GetPreviousTraces(ref DataflowContext context, DataPointer[] sources)
        {
            TrackingContext trackingContext = null;
            for (var i = 0; i < sources.Length; i++)
            {
                var source = sources[i];
                // The trace map is read again for each source. If the thread has no assess
                // context, every source is skipped and the result stays null.
                var threadData = ThreadDataContainer.ThreadData;
                var assessContext = threadData.AssessContext;
                var traceMap = assessContext?.TraceMap;
                if (traceMap == null)
                {
                    continue;
                }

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
                    // ParameterIndex indexes ParamArray directly, so it must be within the call's
                    // argument count.
                    if (!traceMap.TryGetValue(context.ParamArray[source.ParameterIndex], out AssessTrace previousTrace))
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

            return trackingContext;
        }
    }
}
