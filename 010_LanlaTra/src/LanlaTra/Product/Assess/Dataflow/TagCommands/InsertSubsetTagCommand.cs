using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// This class implements ITagCommand to perform tag propagation logic for insert subset.
    /// </summary>
    public class InsertSubsetTagCommand : ITagCommand
    {
        /// <summary>
        /// Executes the tag command.
        /// </summary>
        /// <param name="context">The Data Flow context.</param>
        /// <param name="tracking">The Tracking context.</param>
        /// <returns>A TagRanges object.</returns>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // Get the parameters
            if (context.ParamArray[1] is not char[] chars)
            {
                return null;
            }

            if (chars.Length == 0)
            {
                return null; // Cannot insert nothing into something.
            }

            if (context.ParamArray[0] is not int paramThisIndex)
            {
                return null;
            }

            int sIndex = (int)context.ParamArray[2];

            int sIndexLen = (int)context.ParamArray[3];

            TagRanges tagRanges = null;

            if (tracking.GetTraceForThis() is { } tracePrime)
            {
                tagRanges = new TagRanges();
                tagRanges.AddTagRanges(tracePrime.TopEvent.TagRanges);
            }

            // Target tags move right by the inserted count (the length argument), not by the full
            // char array length.
            tagRanges?.Insert(paramThisIndex, sIndexLen);

            if (!tracking.IsParameterTracked(1))
            {
                return tagRanges;
            }

            if (tracking.GetTraceForParameter(1) is not { } traceSource)
            {
                return tagRanges;
            }

            // A tracked source with an untracked target still needs a container for the shifted
            // slice.
            if (tagRanges == null)
            {
                tagRanges = new TagRanges();
            }

            TagRanges subsetRange = new TagRanges();
            // Only the slice of the source's tags from sIndex for sIndexLen characters is carried
            // into the result.
            subsetRange.Subset(traceSource.TopEvent.TagRanges, sIndex, sIndexLen);
            // The slice is shifted to the insert point; Subset is expected to leave it starting at
            // zero.
            tagRanges.AddAndShiftTagRangeRight(subsetRange, paramThisIndex);

            return tagRanges;
        }
    }
}
