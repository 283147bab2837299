/*
 * Handles inserting part of a char array into a tracked object. The object's existing tags are
 * moved right to open a gap of the given length at the insert position. If the array is tracked,
 * the tags from its chosen slice are placed into that gap. The result is null only when neither
 * the target nor the array yields tags.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class InsertSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var destinationChars = context.ParamArray[1] as char[];
            if (destinationChars == null || destinationChars.Length == 0)
            {
                return null;
            }

            // The arguments are read in this order: insert position, source offset, and number of
            // chars taken.
            var position = (int)context.ParamArray[0];
            var offset = (int)context.ParamArray[2];
            var length = (int)context.ParamArray[3];
            // A negative source offset is treated as starting from the first char.
            if (offset < 0)
            {
                offset = 0;
            }

            TagRanges returnTagRanges = null;

            var assessTrace = tracking.GetTraceForThis();

            if (assessTrace != null)
            {
                returnTagRanges = new TagRanges();
                returnTagRanges.AddTagRanges(assessTrace.TopEvent.TagRanges);
                returnTagRanges.Insert(position, length);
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

            if (returnTagRanges == null)
            {
                returnTagRanges = new TagRanges();
            }

            var newTagRanges = new TagRanges();
            // The slice is cut from the array's tags starting at the offset, and is then placed at
            // the insert position. For example, offset 2, length 3 and position 7 move tags at 2
            // to 4 to positions 7 to 9.
            newTagRanges.Subset(sourceTagRanges, offset, length);
            returnTagRanges.AddAndShiftTagRangeRight(newTagRanges, position);

            return returnTagRanges;
        }
    }
}
