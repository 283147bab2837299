/*
 * Passes tags through unchanged. It gathers the tag ranges of the data sources given at
 * construction and wraps them in a new TagRanges for the result.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class KeepTagCommand : ITagCommand
    {
        /// <summary>
        /// These are the data pointers that name where tags are read from; they are fixed for the
        /// life of the command.
        /// </summary>
        private readonly DataPointer[] _sources;

        public KeepTagCommand(DataPointer[] sources)
        {
            _sources = sources;
        }

        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            // Null here means none of the configured sources carried tags, so the result is also
            // null.
            var sourceTagRanges = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
            if (sourceTagRanges == null)
            {
                return null;
            }

            var destTagRanges = new TagRanges();
            destTagRanges.AddTagRanges(sourceTagRanges);

            return destTagRanges;
        }
    }
}
