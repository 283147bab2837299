/*
 * Passes tags through unchanged. The tag ranges gathered from the configured data sources are
 * copied into a new TagRanges, or null is returned when none are found.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    public class KeepTagCommand : ITagCommand
    {
        /// <summary>
        /// Data pointers naming where tags are read from, supplied once at construction.
        /// </summary>
        private readonly DataPointer[] _sources;

        public KeepTagCommand(DataPointer[] sources)
        {
            _sources = sources;
        }

        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            var tagRanges = TagCommandUtil.GetSourceTagRanges(_sources, tracking);

            // Runs at most once, only when source ranges were found.
            for (
                var sourceTagRanges = tagRanges;
                sourceTagRanges != null;
                sourceTagRanges = null
            )
            {
                // General case...
                var result = new TagRanges();
                result.AddTagRanges(sourceTagRanges);
                return result;
            }

            return null;
        }
    }
}
