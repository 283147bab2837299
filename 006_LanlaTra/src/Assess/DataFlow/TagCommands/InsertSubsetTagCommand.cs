/*
 * Computes tags after a slice of a char array is inserted. Parameter 1 is the array, parameter 2
 * the index within it, parameter 3 the count and parameter 0 the insert position. The tags of
 * "this" are copied and opened up by the count. If the array is tracked and traced, its tags for
 * the slice are cut out and shifted to the insert position. A null or empty array returns null.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class InsertSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var param0Array = context.ParamArray[1] as char[];

            if (param0Array == null || param0Array.Length == 0)
            {
                return null;
            }

            var intStartIndex = (int)context.ParamArray[0];

            var intCharIndex = (int)context.ParamArray[2];

            var valueCount = (int)context.ParamArray[3];

            TagRanges tagsThis = null;
            var traceThis = tracking.GetTraceForThis();
            if (traceThis != null)
            {
                tagsThis = new TagRanges();
                tagsThis.AddTagRanges(traceThis.TopEvent.TagRanges);
                // The gap is the number of inserted characters, valueCount, not the full array
                // length.
                tagsThis.Insert(intStartIndex, valueCount);
            }

            if (!tracking.IsParameterTracked(1))
            {
                // Param#1 is not tracked, use "this" tags only
                return tagsThis;
            }

            var traceParam = tracking.GetTraceForParameter(1);
            if (traceParam != null)
            {
                //If param has content, add it in as well.
                if (tagsThis == null)
                {
                    tagsThis = new TagRanges();
                }
                var tagsParam = new TagRanges();
                // Only the inserted part of the array carries its tags: the slice begins at
                // intCharIndex and runs valueCount characters before being shifted right by
                // intStartIndex.
                tagsParam.Subset(traceParam.TopEvent.TagRanges, intCharIndex, valueCount);
                tagsThis.AddAndShiftTagRangeRight(tagsParam, intStartIndex);
            }
            return tagsThis;
        }
    }
}
