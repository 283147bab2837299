using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Method:   string string.Insert(int count, string value);
    /// Commands: Tag string Value =&gt; InsertTagCommand =&gt; Tag value =&gt; InsertTagCommand =&gt; Return 
    /// Example:  "test".Insert(1, "AB");
    /// </summary>
    public class InsertTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // A null or empty value parameter returns null.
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
                // Tags at or after insertIndex in the original string move right by the inserted
                // length, e.g. "test".Insert(1, "AB") moves a tag at 1 to 3.
                result.Insert(insertIndex, value.Length);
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

            result = result != null ? result : new TagRanges();
            // The inserted value's own tags are placed starting at insertIndex.
            result.AddAndShiftTagRangeRight(paramTrace.TopEvent.TagRanges, insertIndex);

            return result;
        }
    }
}
