using System;
using System.Text;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Subsets the source tag ranges, given the first parameter of the source and
    /// second parameter as an int index.
    /// </summary>
    public class SubsetOneTagCommand : ITagCommand
    {
        /// <summary>
        /// Subsets the source tag ranges to simulate what the ranges would look after
        /// String.Substring, StringBuilder.Remove, etc.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tracking"></param>
        /// <returns></returns>
        public TagRanges Execute(ref DataflowContext context, 
                                 TrackingContext tracking)
        {
            var startTrace = tracking.GetTraceForParameter(0);
            if (startTrace == null)
            {
                return null;
            }

            var startIndexObject = context.ParamArray[1];
            // A non-int second parameter is treated as a call this command cannot model.
            if (!(startIndexObject is int))
            {
                return null;
            }

            var startIndex = (int) startIndexObject;
            // Negative start indexes are rejected before any length arithmetic.
            if (startIndex < 0)
            {
                return null;
            }
                
            var paramZero = context.ParamArray[0];
            if (!(paramZero is string) &&
                !(paramZero is char[]))
            {
                return null;
            }

            // Only strings and char arrays reach here, so -1 never survives both branches.
            var toLength = -1;
            if (paramZero is string strParam)
            {
                // The subset runs from the start index to the end; e.g. start 3 in 10 characters
                // gives length 7.
                toLength = strParam.Length - startIndex;
            }
            else if (paramZero is char[] charArrayParam)
            {
                toLength = charArrayParam.Length - startIndex;
            }

            // A start past the end gives a negative length and no tags.
            if (toLength < 0)
            {
                return null;
            }

            var newTagRanges = new TagRanges();
            newTagRanges.Subset(startTrace.TopEvent.TagRanges, startIndex, toLength);

            return newTagRanges;
        }
    }
}
