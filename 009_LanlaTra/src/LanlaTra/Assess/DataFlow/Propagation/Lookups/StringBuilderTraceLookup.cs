/*
 * Extends the normal lookup so that, once any source has a trace, the instance's own trace is also
 * included, even when the rule does not list the instance as a source.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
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
            TrackingContext result = base.GetPreviousTraces(ref context, sources);

            // No source was traced, so the instance is not consulted and a tracked instance alone
            // does not start propagation.
            if (result == null)
            {
                return null;
            }

            // Skipped when the base pass already added the instance, so it is not added twice.
            if (result.IsThisTracked() == false)
            {
                if (_assessContext.TraceMap.TryGetValue(context.ThisObject, out var trace))
                {
                    result.AddTraceForThis(trace);
                }
            }

            return result;
        }
    }
}
