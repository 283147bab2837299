/*
 * Spreads each tag found on the source pointers over the whole return value when that value is a
 * string or a byte array. The original positions of the source ranges are not kept.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ExpandTagCommand : ITagCommand
    {
        private readonly DataPointer[] _sources;

        public ExpandTagCommand(DataPointer[] sources)
        {
            _sources = sources;
        }

        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var sourceTags = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
            if (sourceTags == null)
            {
                return null;
            }

            // Any other return type, or a null return, falls through to null.
            if (context.ReturnObject is string s && !(s is null))
            {
                return ExpandTags(sourceTags, s.Length);
            }

            var ret = context.ReturnObject as byte[];
            if (!(ret is null))
            {
                return ExpandTags(sourceTags, ret.Length);
            }

            return null;
        }

        private TagRanges ExpandTags(TagRanges sourceTags, int length)
        {
            // x is the last index, so a five-character result gives ranges 0-4. A tag that appears
            // on several source ranges is added once for each of them.
            var x = length - 1;

            TagRanges targetTags = new TagRanges();
            for (int i = 0; i < sourceTags.TagRangeList.Count; i++)
            {
                targetTags.AddTagRange(0, x, sourceTags.TagRangeList[i].Tag);
            }

            return targetTags;
        }
    }
}
