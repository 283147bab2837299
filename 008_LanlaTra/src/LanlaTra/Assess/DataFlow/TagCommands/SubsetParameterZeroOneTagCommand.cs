using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// A tag command which subsets parameter zero and copies it to contents of
    /// the context metadata and the return value.
    /// </summary>
    public class SubsetParameterZeroOneTagCommand : ITagCommand
    {
        /// <summary>
        /// Calculates the tag ranges from <paramref name="context"/> and
        /// <paramref name="tracking"/>.
        /// </summary>
        /// <param name="context">
        /// The data flow context for the current support point.
        /// </param>
        /// <param name="tracking">
        /// The tracking context for the current support point.
        /// </param>
        /// <returns>
        /// The calculated tag ranges.
        /// </returns>
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            // Tags come from the instance; an untracked instance yields null.
            var trace = tracking.GetTraceForThis();
            if (trace == null) return null;

            var ranges = new TagRanges();
            // Parameter zero is the start and parameter one the length; both must be boxed ints or
            // the casts throw.
            int index = (int) context.ParamArray[0];
            int length = (int)context.ParamArray[1];
            ranges.Subset(trace.TopEvent.TagRanges, index, length);
            return ranges;
        }
    }
}
