/*
 * Rebuilds StringBuilder tags after a string replace. context.Original holds the builder text from
 * before the call, parameter 0 is the old value and parameter 1 the new one, whose tags are used
 * if traced. A missing trace on either side is treated as an empty TagRanges. Null is returned
 * only when both traces are absent or Original is not a string.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ReplaceStringBuilderStringTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var traceThis = tracking.GetTraceForThis();
            var traceParam = tracking.GetTraceForParameter(1);
            if (traceThis == null && traceParam == null)
            {
                return null;
            }
            var sourceObject = context.Original as string;
            if (sourceObject == null)
            {
                return null;
            }
            int startIndex = 0;
            int endIndex;
            // Four parameters mark the overload with a start index and count, so the window runs
            // from start to start + count; for example, start 2 with count 5 gives the bounds 2
            // and 7.
            if (context.ParamArray.Length == 4)
            {
                startIndex = (int) context.ParamArray[2];
                var count = (int) context.ParamArray[3];
                endIndex = startIndex + count;
            }
            else
            {
                // Without start and count, the window covers the whole original text.
                endIndex = sourceObject.Length;
            }
            var destinationTags = new TagRanges();
            var sourceTags = traceThis == null ? new TagRanges() : traceThis.TopEvent.TagRanges;
            var replaceTags = traceParam == null ? new TagRanges() : traceParam.TopEvent.TagRanges;

            destinationTags.ReplaceString(sourceTags, sourceObject, context.ParamArray[0] as string,
                                              context.ParamArray[1] as string, replaceTags, startIndex, endIndex);
            return destinationTags;
        }
    }
}
