using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// A tag command which subsets parameter one and copies it to parameter zero.
    /// </summary>
    public class SubsetParameterOneTwoTagCommand : ITagCommand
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
            if (tracking.IsParameterTracked(0) == false) return null;
            var parameterOrderTrace = tracking.GetTraceForParameter(0);
            if (parameterOrderTrace == null) return null;
            var ranges = new TagRanges();

            // The casts throw if either parameter is not a boxed int; there is no range check
            // before subsetting.
            int fromIndex = (int)context.ParamArray[1];
            int toIndex = (int)context.ParamArray[2];

            // Unlike the custom variant, parameter two goes to Subset as given rather than as the
            // difference from the start.
            ranges.Subset(parameterOrderTrace.TopEvent.TagRanges, fromIndex, toIndex);
            return ranges;
        }
    }
}
