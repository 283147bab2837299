using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// A tag command which subsets parameter one and copies it to parameter zero.
    /// </summary>
    public class SubsetOneTagCommand : ITagCommand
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
            // Parameter zero must be tracked; with no trace there are no tags to carry over, so
            // the command yields null.
            var trace = tracking.GetTraceForParameter(0);
            if (trace == null) return null;
            // A non-int or negative parameter one ends the command; the subset would otherwise
            // start before the first character.
            if (!(context.ParamArray[1] is int index) || index < 0) return null;

            object value = context.ParamArray[0];
            // Only strings and char arrays have a length the remaining count can be taken from;
            // any other value yields null.
            if (value is string == false && (value is char[]) == false)
            {
                return null;
            }
            int traceIndex = -1;
            if (value is string valueString)
            {
                // Count of characters from index to the end, e.g. length 10 and index 3 gives 7.
                traceIndex = valueString.Length - index;
            }
            else if (value is char[] valueArray)
            {
                traceIndex = valueArray.Length - index;
            }
            // An index past the end gives a negative count, so no subset is taken.
            if (traceIndex < 0) return null;

            var ranges = new TagRanges();
            ranges.Subset(trace.TopEvent.TagRanges, index, traceIndex);
            return ranges;
        }
    }
}
