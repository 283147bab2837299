using System;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Subsets the source tag ranges, given the first parameter of the source and
    /// second parameter indicating the StartIndex and a third parameter indexing
    /// either the end of the string.
    /// </summary>
    public class SubsetParameterOneTwoCustomTagCommand : ITagCommand
    {
        /// <summary>
        /// Bit mask selecting the top bit.
        /// </summary>
        private const int FlagBitMask = int.MinValue;

        /// <summary>
        /// Bit mask to grab the bottom 31 bits which form the index.
        /// </summary>
        private const int IndexBitMask = int.MaxValue;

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
            // An untracked first parameter cannot carry tags, so it is checked before fetching its
            // trace.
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
            // The casts throw if the second and third parameters are not boxed ints.
            var startIndex = (int) context.ParamArray[1];
            var endIndex = (int) context.ParamArray[2];
            // Remove top bit since it indicates whether index indicates that it does not point to value.
            var subsetIndex = startIndex & IndexBitMask;
            // The length uses the masked start, so it subtracts the same value as the
            // offset.
            var subsetLength = endIndex - subsetIndex;
            newTagRanges.Subset(startTrace.TopEvent.TagRanges, subsetIndex, subsetLength);

            return newTagRanges;
        }
    }
}
