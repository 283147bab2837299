using System;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Subsets the source tag ranges, given the first parameter of the source and
    /// second parameter indicating the StartIndex and a third indexing either the
    /// length of the string.
    /// </summary>
    public class SubsetParameterOneTwoTagCommand : ITagCommand
    {
        /// <summary>
        /// Subsets the source tag ranges to simulate what the ranges would look after
        /// StringBuilder.Insert
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tracking"></param>
        /// <returns></returns>
        public TagRanges Execute(ref DataflowContext context,
                                 TrackingContext tracking)
        {
            // An untracked first parameter cannot carry tags, so its trace is not fetched.
            if (!tracking.IsParameterTracked(0))
            {
                return null;
            }

            var startTrace = tracking.GetTraceForParameter(0);
            if (startTrace == null)
            {
                return null;
            }

            var newTagRanges = new TagRanges();
            var startIndex = (int) context.ParamArray[1];
            var length = (int) context.ParamArray[2];
            // The third parameter is a length, not an end index; start 2 and length 4 cover
            // characters 2..5.
            newTagRanges.Subset(startTrace.TopEvent.TagRanges, startIndex, length);

            return newTagRanges;
        }
    }
}
