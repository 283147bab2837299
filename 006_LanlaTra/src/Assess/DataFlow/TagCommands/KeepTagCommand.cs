/*
 * Passes through the tag ranges of the first traced source in the rule's list, unchanged. They are
 * added to a new TagRanges container rather than returning the trace's own instance. The result is
 * null when no source is traced.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class KeepTagCommand : ITagCommand
    {
        private readonly DataPointer[] _sources;

        public KeepTagCommand(DataPointer[] sources)
        {
            _sources = sources;
        }

        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var tags = TagCommandUtil.GetSourceTagRanges(_sources, tracking);

            if (tags == null)
            {
                return null;
            }

            var destTags = new TagRanges();
            destTags.AddTagRanges(tags);
            return destTags;
        }
    }
}
