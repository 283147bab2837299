/*
 * Tracks tags when a string is inserted into a tracked object. Existing tags at or after the
 * position move right by the inserted length, and the inserted string's own tags are placed at
 * that position. The result is null only when the target has no trace and the string adds none.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class InsertTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var textToInsert = context.ParamArray[1]?.ToString();
            // An empty or null string changes no positions, so there is nothing to track.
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
                returnTagRanges.Insert(position, textToInsert.Length);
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

            // The target may be untracked while the inserted string is tracked; the result then
            // carries only the inserted tags.
            if (returnTagRanges == null)
            {
                returnTagRanges = new TagRanges();
            }

            // Inserting "abc" at position 4 puts a source tag at 0 to 2 on positions 4 to 6.
            returnTagRanges.AddAndShiftTagRangeRight(sourceTagRanges, position);

            return returnTagRanges;
        }
    }
}
