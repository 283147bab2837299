/*
 * Rewrites the tags of the instance string so that each one spans a single range set by the call's
 * start and length arguments. It returns null when the instance is untracked or the length is
 * zero.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    public class ExpandToSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // The loop body runs at most once, and only when a trace exists.
            for (var trace = tracking.GetTraceForThis(); trace != null; trace = null)
            {
                var subsetLength = (int)context.ParamArray[2];
                if (subsetLength == 0)
                {
                    return null;
                }

                var subsetStartIndex = (int)context.ParamArray[1];

                // Stop is inclusive, so start 3 and length 4 give stop 6. Every input tag is
                // re-added over 3..6, whatever its old position.
                var subsetStopIndex = subsetStartIndex + subsetLength - 1;
                TagRanges tagRangesIn = trace.TopEvent.TagRanges;
                var result = new TagRanges();
                for (var i = 0; i < tagRangesIn.TagRangeList.Count; i++)
                {
                    var tagRange = tagRangesIn.TagRangeList[i];
                    result.AddTagRange(subsetStartIndex, subsetStopIndex, tagRange.Tag);
                }

                return result;
            }

            return null;
        }
    }
}
