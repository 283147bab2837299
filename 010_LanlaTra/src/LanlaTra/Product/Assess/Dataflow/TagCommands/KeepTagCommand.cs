using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// This class implements ITagCommand to perform tag propagation logic to
    /// keep the tags of the sources.
    /// </summary>
    public class KeepTagCommand : ITagCommand
    {
        private readonly DataPointer[] _sources;

        public KeepTagCommand(DataPointer[] sources)
        {
            _sources = sources;
        }

        /// <summary>
        /// Executes the tag command.
        /// </summary>
        /// <param name="context">The Data Flow context.</param>
        /// <param name="tracking">The Tracking context.</param>
        /// <returns>A TagRanges object.</returns>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // Returns null when none of the configured sources carries a trace, which yields no
            // ranges.
            var sourceTagRanges = TagCommandUtil.GetSourceTagRanges(_sources, tracking);

            if (sourceTagRanges == null)
            {
                return null;
            }

            // A fresh collection is built so the result is separate from the sources' own
            // TagRanges object.
            TagRanges tagRanges = new TagRanges();
            tagRanges.AddTagRanges(sourceTagRanges);

            return tagRanges;
        }
    }
}
