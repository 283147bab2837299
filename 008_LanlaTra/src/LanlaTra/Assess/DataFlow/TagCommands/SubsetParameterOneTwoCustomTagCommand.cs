using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// A tag command which subsets parameter one and copies it to parameter zero.
    /// </summary>
    public class SubsetParameterOneTwoCustomTagCommand : ITagCommand
    {
        //The high order bit of parameter one is a flag; the remaining bits hold the index
        private const int
                    FlagBitMask = 1 << 31,
                    IndexBitMask = 2147483647;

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
            // Both checks return null when parameter zero carries no trace, so no tags are
            // produced.
            if (tracking.IsParameterTracked(0) == false) return null;
            var parameterOrderTrace = tracking.GetTraceForParameter(0);
            if (parameterOrderTrace == null) return null;
            var ranges = new TagRanges();

            // Only the low 31 bits are the start index; e.g. 0x80000005 gives 5. Without the mask
            // a flagged value would read as negative.
            int fromIndex = (int)context.ParamArray[1] & IndexBitMask;  //Strip the high order flag bit
            // Parameter two is an end position, not a length, so the length passed on is the
            // difference, e.g. from 5 to 12 gives 7.
            int toIndex = (int)context.ParamArray[2];
            var length = toIndex - fromIndex;
            ranges.Subset(parameterOrderTrace.TopEvent.TagRanges, fromIndex, length);
            return ranges;
        }
    }
}
