/*
 * Gathers the tag ranges held by the configured source pointers and returns them in a new
 * TagRanges, so the result carries the sources' tags unchanged.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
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
            var tagRanges = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
            // A null lookup result passes straight through, so callers get null rather than an
            // empty TagRanges.
            if (tagRanges == null)
            {
                return null;
            }

            var rangesResult = new TagRanges();
            rangesResult.AddTagRanges(tagRanges);
            return rangesResult;
        }
    }
}
