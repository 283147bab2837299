/*
 * Tracks tags when a string is inserted repeatedly into a tracked object. Tags already on the
 * object are moved right by the whole inserted length. If the inserted text is tracked, its tags
 * are then copied in once per repetition. Either half may be missing, and null comes back only
 * when neither applies.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class InsertRepeatTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            // A count of zero or less means nothing is inserted, so no tags result.
            var repeatCount = (int)context.ParamArray[2];
            if (repeatCount <= 0)
            {
                return null;
            }

            var textToInsert = context.ParamArray[1]?.ToString();
            if (string.IsNullOrEmpty(textToInsert))
            {
                return null;
            }

            var position = (int)context.ParamArray[0];
            TagRanges returnTagRanges = null;

            var assessTrace = tracking.GetTraceForThis();

            if (assessTrace != null)
            {
                returnTagRanges = new TagRanges();
                returnTagRanges.AddTagRanges(assessTrace.TopEvent.TagRanges);
                // This opens a gap for all copies at once: text "ab" repeated 3 times at position
                // 5 moves existing tags at 5 or later right by 6.
                returnTagRanges.Insert(position, textToInsert.Length * repeatCount);
            }

            if (!tracking.IsParameterTracked(1))
            {
                return returnTagRanges;
            }

            var sourceTrace = tracking.GetTraceForParameter(1);
            if (sourceTrace == null)
            {
                return returnTagRanges;
            }

            var sourceTagRanges = sourceTrace.TopEvent.TagRanges;

            // The target may be untracked while the inserted text is tracked; the result then
            // holds only the inserted tags.
            if (returnTagRanges == null)
            {
                returnTagRanges = new TagRanges();
            }

            for (var i = 0; i < repeatCount; i++)
            {
                // Each copy starts one text length after the previous one: with "ab" at 5, the
                // copies start at 5, 7 and 9.
                var insertLocation = position + (textToInsert.Length) * i;
                returnTagRanges.AddAndShiftTagRangeRight(sourceTagRanges, insertLocation);
            }

            return returnTagRanges;
        }
    }
}
