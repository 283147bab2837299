/*
 * Spreads every tag carried by the sources over the whole returned string or byte array, from
 * index 0 to its last index, without regard to where the tags sat in the source.
 */
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ExpandTagCommand : ITagCommand
    {
        private readonly DataPointer[] sources;

        public ExpandTagCommand(DataPointer[] sources)
        {
            this.sources = sources;
        }

        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var sourceTagRanges = TagCommandUtil.GetSourceTagRanges(sources, tracking);
            if (sourceTagRanges == null)
                return null;

            var returnObject = context.ReturnObject as string;
            if (returnObject != null)
                return ExpandTagsToLength(sourceTagRanges, returnObject.Length);
            
            var byteArray = context.ReturnObject as byte[];
            if (byteArray != null)
                return ExpandTagsToLength(sourceTagRanges, byteArray.Length);

            // Any other return type, including null, gets no ranges.
            return null;
        }

        /// <summary>
        /// Adds one range per source range, so a tag in several source ranges is added several
        /// times; for a returned length of 5 each covers 0..4.
        /// </summary>
        private TagRanges ExpandTagsToLength(TagRanges sourceTagRanges, int length)
        {
            var stop = length - 1;
            var tr = new TagRanges();
            for (var i = 0; i < sourceTagRanges.TagRangeList.Count; i++)
            {
                tr.AddTagRange(0, stop, sourceTagRanges.TagRangeList[i].Tag);
            }

            return tr;
        }
    }
}
