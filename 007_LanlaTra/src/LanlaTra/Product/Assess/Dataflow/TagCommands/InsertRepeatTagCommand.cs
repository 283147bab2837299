/*
 * Computes tags after a string is inserted a number of times at an index. The instance's tags get
 * a gap of value length times repetitions, then the inserted value's tags are copied once per
 * repetition. Non-positive repetitions or an empty value give null.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    public class InsertRepeatTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            int valueStartIndex;
            int repetitions = (int)context.ParamArray[2];

            if (repetitions <= 0)
            {
                return null;
            }

            if (!(context.ParamArray[1]?.ToString() is string value) || string.IsNullOrEmpty(value))
            {
                return null;
            }

            var insertIndex = (int)context.ParamArray[0];

            TagRanges result = null;

            var trace = tracking.GetTraceForThis();
            if (null != trace)
            {
                result = new TagRanges();
                result.AddTagRanges(trace.TopEvent.TagRanges);
                // With value "ab" and 3 repetitions, the gap is 6 positions.
                result.Insert(insertIndex, value.Length * repetitions);
            }

            // Propagate method param(index = 1) taint if any
            if (!tracking.IsParameterTracked(1))
            {
                return result;
            }

            var paramTrace = tracking.GetTraceForParameter(1);
            if (paramTrace == null)
            {
                return result;
            }

            // When only the parameter is tracked, the result starts empty, so only the copies of
            // its tags appear.
            result = result != null ? result : new TagRanges();
            for (var i = 0; i < repetitions; i++)
            {
                // Copy i starts value.Length * i after the insert index, so index 5 and "ab" place
                // copies at 5, 7 and 9.
                valueStartIndex = insertIndex + value.Length * i;
                // Support Insert/InsertRange
                result.AddAndShiftTagRangeRight(paramTrace.TopEvent.TagRanges, valueStartIndex);
            }

            return result;
        }
    }
}
