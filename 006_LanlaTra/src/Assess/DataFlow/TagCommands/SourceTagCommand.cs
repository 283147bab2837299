/*
 * Gives the returned string every tag found on "this", each covering the whole string from 0 to
 * its last index, so a 10-character result gets 0..9. It returns null when "this" is untraced or
 * the result is null or empty.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class SourceTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForThis();
            if (trace == null)
            {
                return null;
            }

            var source = context.ReturnObject as string;
            if (string.IsNullOrEmpty(source))
            {
                return null;
            }
            var sourceTags = trace.TopEvent.TagRanges;
            var destTags = new TagRanges();

            for (var i=0; i < sourceTags.TagRangeList.Count; i++)
            {
                destTags.AddTagRange(0, source.Length - 1, sourceTags.TagRangeList[i].Tag);
            }
            return destTags;
        }
    }
}
