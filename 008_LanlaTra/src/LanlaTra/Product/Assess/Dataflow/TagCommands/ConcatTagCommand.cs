/*
 * Computes tags for a string built by joining the call's string arguments in order, shifting each
 * tracked argument's trace ranges right by the combined length of the string arguments before it.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Provides Concat tag command for dataflow tracking..
    /// </summary>
    public class ConcatTagCommand : ITagCommand
    {
        /// <summary>
        /// Execute the command.
        /// </summary>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            TagRanges ranges = new TagRanges();
            int offset = 0;
            for (int index = 0; index < context.ParamArray.Length; ++index)
            {
                string str = context.ParamArray[index] as string;
                if (str != null)
                {
                    if (tracking.IsParameterTracked(index))
                    {
                        AssessTrace traceForParameter = tracking.GetTraceForParameter(index);
                        if (traceForParameter != null)
                        {
                            TagRanges tagRanges = traceForParameter.TopEvent.TagRanges;
                            ranges.AddAndShiftTagRangeRight(tagRanges, offset);
                        }
                    }
                    // Every string argument advances the offset, tracked or not, so later ranges
                    // stay aligned; for ("ab", "cd") with only the second tracked, its ranges
                    // shift right by 2.
                    offset += str.Length;
                }
            }
            // An empty TagRanges, not null, is returned when no argument carries tags.
            return ranges;
        }
    }
}
