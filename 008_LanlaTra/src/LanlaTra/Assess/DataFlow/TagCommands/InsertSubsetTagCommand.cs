/*
 * Computes tags for inserting a slice of a char array at a position. The current object's tags are
 * copied and passed through Insert. The part of the array's tags between parameters 2 and 3 is
 * then added, starting at parameter 0.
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
            // A parameter 1 that is not a char[], or is empty, gives null even when the object
            // itself is tagged.
            if (!(context.ParamArray[1] is char[] text) || text.Length == 0)
            {
                return null;
            }

            int start = (int)context.ParamArray[0];
            int fromStart = (int)context.ParamArray[2];
            int fromStop = (int)context.ParamArray[3];
            int targetStart;

            // The to-text is put into this. It superimposes the from-text's tags in the target location

            TagRanges tags = null;

            AssessTrace trace = tracking.GetTraceForThis();

            if (trace != null)
            {
                tags = new TagRanges();
                tags.AddTagRanges(trace.TopEvent.TagRanges);
                tags.Insert(start, fromStop);
            }

            if (tracking.IsParameterTracked(1))
            {
                AssessTrace paramTrace = tracking.GetTraceForParameter(1);
                if (paramTrace == null)
                {
                    // A tracked parameter with no trace returns only the object's own tags, which
                    // may be null.
                    return tags;
                }

                if (tags == null)
                {
                    tags = new TagRanges();
                }

                TagRanges fromTags = new TagRanges();
                fromTags.Subset(paramTrace.TopEvent.TagRanges, fromStart, fromStop);

                targetStart = start;
                tags.AddAndShiftTagRangeRight(fromTags, targetStart);
            }

            return tags;
        }
    }
}
