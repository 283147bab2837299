/*
 * Gives the returned string or byte array the tags of the first traced source named by the rule,
 * each tag covering the whole result. Sources are searched through
 * TagCommandUtil.GetSourceTagRanges. If no source has a trace, or the return value is neither a
 * string nor a byte array, the result is null.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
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

            if (context.ReturnObject is string result)
            {
                return ExpandTags(sourceTags, result.Length);
            }

            if (context.ReturnObject is byte[] resultArray)
            {
                return ExpandTags(sourceTags, resultArray.Length);
            }
            return null;
        }

        private TagRanges ExpandTags(TagRanges sourceTags, int length)
        {
            // Each source tag becomes one range from 0 to length - 1, so for a 5-byte result a tag
            // over 1..2 becomes 0..4.
            var stop = length - 1;
            var newTags = new TagRanges();
            for (var i = 0; i < sourceTags.TagRangeList.Count; i++)
            {
                newTags.AddTagRange(0, stop, sourceTags.TagRangeList[i].Tag);
            }
            return newTags;
        }
    }
}
