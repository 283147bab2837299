/*
 * Runs the normal lookup, then adds the instance's own trace whenever any source was tracked, even
 * if the rule did not list This among its sources. If no source was tracked it still returns null,
 * so an instance trace alone never starts a propagation here. The IsThisTracked check stops the
 * instance trace from being added twice.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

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
            var tracking = base.GetPreviousTraces(ref context, sources);
            if (tracking == null)
            {
                return null;
            }
            if (tracking.IsThisTracked())
            {
                return tracking; 
            }

            if (_assessContext.TraceMap.TryGetValue(context.ThisObject, out var thisTrace))
            {
                tracking.AddTraceForThis(thisTrace);
            }
            return tracking;
        }
    }
}
