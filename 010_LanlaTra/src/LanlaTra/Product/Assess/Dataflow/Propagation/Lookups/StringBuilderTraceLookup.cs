/*
 * Extends the normal lookup so that, once any source has a trace, the receiver's trace is added
 * too, even when ThisObject was not among the sources.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Lookups
{
    public class StringBuilderTraceLookup : NormalTraceLookup
    {
        public StringBuilderTraceLookup(IThreadDataContainer threadDataContainer) : base(threadDataContainer)
        {
        }

        public override TrackingContext GetPreviousTraces(ref DataflowContext context, DataPointer[] sources)
        {
            TrackingContext trackingContext = base.GetPreviousTraces(ref context, sources);

            // With no traced source the receiver is not checked at all, so a call on a tainted
            // builder with untainted arguments yields null.
            if (trackingContext is null)
            {
                return null;
            }
            // Returning here when the receiver is already tracked avoids adding its trace a second
            // time.
            if (trackingContext.IsThisTracked())
            {
                return trackingContext;
            }

            var threadData = ThreadDataContainer.ThreadData;
            var assessContext = threadData.AssessContext;
            var traceMap = assessContext?.TraceMap;
            if (traceMap == null)
            {
                return trackingContext;
            }

            if (!traceMap.TryGetValue(context.ThisObject, out AssessTrace previousTrace))
            {
                return trackingContext;
            }

            trackingContext.AddTraceForThis(previousTrace);

            return trackingContext;
        }
    }
}
