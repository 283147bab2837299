/*
 * Builds the tags of a string concatenated from a string array passed as the first argument. Each
 * element's trace ranges are shifted right by the total length of the elements before it. Returns
 * null when there is no argument array or the first argument is not a string array.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Provides Concat tag command for dataflow tracking..
    /// </summary>
    public class ConcatArrayTagCommand : ITagCommand
    {
        /// <summary>
        /// Execute the command.
        /// </summary>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            if (context.ParamArray == null)
                return null;
            string[] strarr = context.ParamArray[0] as string[];
            if (strarr == null)
                return null;
            TagRanges tagranges = new TagRanges();
            int num = 0;
            for (int index = 0; index < strarr.Length; ++index)
            {
                string str = strarr[index];
                // Null and empty elements add no characters, so they are skipped without moving
                // the offset; for example, with {"ab", null, "cde"} the third element's ranges
                // shift right by 2.
                if (!string.IsNullOrEmpty(str))
                {
                    AssessTrace traceForCollectionParameter = tracking.GetTraceForCollectionParameter(0, index);
                    if (traceForCollectionParameter != null)
                    {
                        tagranges.AddAndShiftTagRangeRight(traceForCollectionParameter.TopEvent.TagRanges, num);
                    }
                    num += str.Length;
                }
            }
            return tagranges;
        }
    }
}
