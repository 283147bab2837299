/*
 * Computes tags after parameter 1's text is inserted at index parameter 0. The tags of "this" are
 * copied and a gap the length of the text is opened. If parameter 1 is tracked and traced, its
 * tags are shifted right to the insert position. An empty or null text returns null.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class InsertTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var valueString = context.ParamArray[1]?.ToString();
            if (string.IsNullOrEmpty(valueString))
            {
                return null;
            }

            var startValue = (int) context.ParamArray[0];

            TagRanges tagsThis = null;
            var traceThis = tracking.GetTraceForThis();
            if (traceThis != null)
            {
                tagsThis = new TagRanges();
                tagsThis.AddTagRanges(traceThis.TopEvent.TagRanges);
                // For example, inserting "xyz" at 2 makes room for 3 characters starting at index
                // 2.
                tagsThis.Insert(startValue, valueString.Length);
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
                // When "this" had no trace, the result holds only the parameter's shifted tags.
                tagsThis.AddAndShiftTagRangeRight(traceParam.TopEvent.TagRanges, startValue);
            }
            return tagsThis;
        }
    }
}
