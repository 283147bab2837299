using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// This class implements ITagCommand to perform an insert tag command.
    /// </summary>
    public class InsertTagCommand : ITagCommand
    {
        /// <summary>
        /// Executes the tag command.
        /// </summary>
        /// <param name="context">The Data Flow context.</param>
        /// <param name="tracking">The Tracking context.</param>
        /// <returns>A TagRanges object.</returns>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            if (context.ParamArray[1]?.ToString() is not { } source || string.IsNullOrEmpty(source)) return null;

            var index = (int)context.ParamArray[0];

            TagRanges tagRanges = null;

            if (tracking.GetTraceForThis() is { } tracePrime)
            {
                tagRanges = new TagRanges();
                tagRanges.AddTagRanges(tracePrime.TopEvent.TagRanges);
            }

            // Shift the target's own tags first so the inserted source tags do not get moved a
            // second time.
            tagRanges?.Insert(index, source.Length);

            if (!tracking.IsParameterTracked(1)) return tagRanges;


            if (tracking.GetTraceForParameter(1) is not { } sourTrace) return tagRanges;

            tagRanges ??= new TagRanges();

            // Source tags are placed starting at the insert index, e.g. tags at 0..2 inserted at 7
            // land at 7..9.
            tagRanges.AddAndShiftTagRangeRight(sourTrace.TopEvent.TagRanges, index);

            return tagRanges;
        }
    }
}
