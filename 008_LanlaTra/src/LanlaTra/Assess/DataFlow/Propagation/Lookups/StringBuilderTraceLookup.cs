/*
 * Extends the normal lookup for builder calls. If the base lookup finds any traced source, the
 * builder instance's own trace is attached as well, even when This was not among the source
 * pointers. If no source is traced, null is returned and the builder's trace alone is not
 * reported.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.Lookups
{
    public class StringBuilderTraceLookup : NormalTraceLookup
    {
        public StringBuilderTraceLookup(IAssessContext assessContext)
            : base(assessContext)
        {
        }

        public override TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            TrackingContext trackingContext = base.GetPreviousTraces(ref context, sources);
            if (trackingContext == null)
            {
                return null;
            }

            // This is already recorded when This was a source pointer, so adding it again is
            // skipped.
            if (trackingContext.IsThisTracked())
            {
                return trackingContext;
            }

            // A miss here still returns the parameter traces the base lookup found.
            if (_assessContext.TraceMap.TryGetValue(context.ThisObject, out var value))
            {
                trackingContext.AddTraceForThis(value);
            }

            return trackingContext;
        }
    }
}
