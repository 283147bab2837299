/*
 * Returns the tags of parameter 0 for the slice that starts at parameter 1 and runs parameter 2
 * characters, much as for a substring taken from an argument. It returns null when parameter 0 is
 * not tracked or has no trace. The variable named traceThis holds the parameter's trace.
 */
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class SubsetParameterTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            if (!tracking.IsParameterTracked(0))
            {
                return null;
            }

            var traceThis = tracking.GetTraceForParameter(0);
            if (traceThis == null)
            {
                return null;
            }

            var destinationTags = new TagRanges();
            var startValue = (int) context.ParamArray[1];
            var count = (int) context.ParamArray[2];
            destinationTags.Subset(traceThis.TopEvent.TagRanges, startValue, count);
            return destinationTags;
        }
    }
}
