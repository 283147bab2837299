/*
 * Computes tags after a slice of a char array is inserted into the instance at an index. The
 * instance's tags are opened by the slice length, and the matching slice of the array's tags is
 * moved to the insert point. A non-char[] or empty array gives null.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    public class InsertSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            if (!(context.ParamArray[1] is char[] value))
            {
                return null;
            }

            var valueLength = value.Length;
            if (valueLength <= 0)
            {
                return null;
            }

            var insertIndex = (int)context.ParamArray[0];

            var subsetStartIndexParam = (int)context.ParamArray[2];

            var subsetLength = (int)context.ParamArray[3];

            TagRanges result = null;

            var trace = tracking.GetTraceForThis();
            if (null != trace)
            {
                result = new TagRanges();
                result.AddTagRanges(trace.TopEvent.TagRanges);
                // The gap is the subset length from the fourth argument, not the whole array
                // length.
                result.Insert(insertIndex, subsetLength);
            }

            // Propagate method param(index = 1) taint if any
            if (!tracking.IsParameterTracked(1))
            {
                return result;
            }

            var paramTrace = tracking.GetTraceForParameter(1);
            if (null == paramTrace)
            {
                return result;
            }

            result = result == null ? new TagRanges() : result;

            var valueTagRanges = new TagRanges();
            // The array's tags are first cut to the slice (for example start 2, length 3), then
            // placed from the insert index.
            valueTagRanges.Subset(paramTrace.TopEvent.TagRanges, subsetStartIndexParam, subsetLength);
            result.AddAndShiftTagRangeRight(valueTagRanges, insertIndex);

            return result;
        }
    }
}
