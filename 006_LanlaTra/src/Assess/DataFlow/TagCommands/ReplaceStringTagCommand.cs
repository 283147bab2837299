/*
 * Rebuilds tags after a string replace on "this", where parameter 0 is the old value and parameter
 * 1 the new one. A missing trace for "this" or for the parameter is treated as an empty TagRanges.
 * Null is returned only when both traces are missing.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ReplaceStringTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var traceThis = tracking.GetTraceForThis();
            var traceParam = tracking.GetTraceForParameter(1);
            if (traceThis == null && traceParam == null)
            {
                return null;
            }

            var destinationTags = new TagRanges();
            var sourceTags = traceThis == null ? new TagRanges() : traceThis.TopEvent.TagRanges;
            var replaceTags = traceParam == null ? new TagRanges() : traceParam.TopEvent.TagRanges;

            // Passes 0 and 0 as the window, whereas the StringBuilder command passes the bounds of
            // a real range.
            destinationTags.ReplaceString(sourceTags, context.ThisObject as string, context.ParamArray[0] as string, context.ParamArray[1] as string, replaceTags, 0, 0);
            return destinationTags;
        }
    }
}
