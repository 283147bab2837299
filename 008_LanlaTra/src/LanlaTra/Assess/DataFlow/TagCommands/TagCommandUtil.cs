using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Utility functions for performing common functions shared by tag command 
    /// classes.
    /// </summary>
    public static class TagCommandUtil
    {
        /// <summary>
        /// Gets the tag ranges of the first tracked source among
        /// <paramref name="sources"/>.
        /// </summary>
        /// <param name="sources">
        /// The sources of the support point.
        /// </param>
        /// <param name="tracking">
        /// The tracking context of this analysis.
        /// </param>
        /// <returns>
        /// The tag ranges of the first tracked source, or null if no source is
        /// tracked.
        /// </returns>
        public static TagRanges GetSourceTagRanges(DataPointer[] sources, TrackingContext tracking)
        {
            // Sources are tried in order and the first tracked one wins; later sources are ignored
            // even if tracked too.
            for (var i = 0; i < sources.Length; i++)
            {
                var pointer = sources[i];
                var dataPointerType = pointer.Type;

                if (dataPointerType == DataPointerType.This)
                {
                    var thisTrace = tracking.GetTraceForThis();
                    // An untracked source is skipped rather than ending the search.
                    if (thisTrace == null) continue;
                    var thisTopEvent = thisTrace.TopEvent;
                    // A tracked source whose top event is null returns null at once instead of
                    // moving on to the next source.
                    return thisTopEvent?.TagRanges;
                }

                // Source types other than This and Parameter are skipped.
                if (dataPointerType == DataPointerType.Parameter)
                {
                    var paramTrace = tracking.GetTraceForParameter(pointer.ParameterIndex);
                    if (paramTrace == null) continue;
                    var paramTopEvent = paramTrace.TopEvent;
                    return paramTopEvent?.TagRanges;
                }
            }
            // Null when no source is tracked, including an empty source array.
            return null;
        }
    }
}
