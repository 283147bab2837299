/*
 * Copies tags unchanged from configured data sources into a fresh TagRanges.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class KeepTagCommand : ITagCommand
    {
        /// <summary>
        /// The data pointers fixed at construction and read on every Execute call.
        /// </summary>
        private readonly DataPointer[] _sources;

        public KeepTagCommand(DataPointer[] sources)
        {
            _sources = sources;
        }

        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            TagRanges sourceTagRanges = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
            if (sourceTagRanges == null)
            {
                return null;
            }
            // Returns a new TagRanges filled from the source rather than the source object itself.
            var newTagRanges = new TagRanges();
            newTagRanges.AddTagRanges(sourceTagRanges);
            return newTagRanges;
        }
    }
}
