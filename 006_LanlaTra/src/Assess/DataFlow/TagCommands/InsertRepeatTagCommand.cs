/*
 * Computes tags after parameter 1's text is inserted parameter 2 times at index parameter 0. The
 * tags of "this" are copied and opened up by the total inserted length. Then, if parameter 1 is
 * tracked and traced, its tags are laid in once for each repetition. A repeat count of zero or
 * less, or an empty or null text, returns null.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class InsertRepeatTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var lengthRepeatItem = (int)context.ParamArray[2];
            if (lengthRepeatItem <= 0)
            {
                return null;
            }

            // ToString is used so that any non-null argument yields a text whose length sizes the
            // gap.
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
                // The gap equals the text length times the count, so inserting "ab" three times at
                // 4 opens 6 characters starting at index 4.
                tagsThis.Insert(startValue, valueString.Length * lengthRepeatItem);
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

                // Copy i starts at startValue + i * length, so with start 4 and "ab" the copies
                // land at 4, 6 and 8.
                for (var i = 0; i < lengthRepeatItem; i++)
                {
                    var rightIndexStart = startValue + (valueString.Length * i);
                    tagsThis.AddAndShiftTagRangeRight(traceParam.TopEvent.TagRanges, rightIndexStart);
                }
            }

            return tagsThis;
        }
    }
}
