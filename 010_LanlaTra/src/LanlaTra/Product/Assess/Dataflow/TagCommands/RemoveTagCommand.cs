using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Removes tag ranges from the targetObject's trace, given the first and second parameters to the instrumented function.
    /// </summary>
    public class RemoveTagCommand : ITagCommand
    {
        /// <summary>
        /// Command uses data in the trace tag ranges to first create a copy of the tag ranges, then remove
        /// all represented values from the target trace tag ranges.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tracking"></param>
        /// <returns></returns>
        public TagRanges Execute(ref DataflowContext context, 
                                 TrackingContext tracking)
        { 
            // Remove ranges in the target StringBuilder
            var trace = tracking.GetTraceForThis();
            if (trace == null)
            {
                return null;
            }

            // The casts throw if the first two parameters are not boxed ints.
            var startIndex = (int) context.ParamArray[0];
            var length = (int) context.ParamArray[1];
            var newTagRanges = new TagRanges();
            // The ranges are copied first so the trace's own ranges stay unchanged by the removal.
            newTagRanges.AddTagRanges(trace.TopEvent.TagRanges);
            // Removing is inclusive, so endIndex should be zero based, so we subtract 1
            newTagRanges.Remove(startIndex, startIndex + length - 1);

            // Removing five characters from index 3 clears the inclusive span 3..7.
            return newTagRanges;
        }
    }
}
