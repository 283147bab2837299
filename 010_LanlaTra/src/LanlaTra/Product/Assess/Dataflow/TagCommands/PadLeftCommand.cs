using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// This class implements ITagCommand to perform tag propagation logic to
    /// handle string PadLeft.
    /// </summary>
    public class PadLeftCommand : ITagCommand
    {
        /// <summary>
        /// Executes the tag command.
        /// </summary>
        /// <param name="context">The Data Flow context.</param>
        /// <param name="tracking">The Tracking context.</param>
        /// <returns>A TagRanges object.</returns>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            if (tracking.GetTraceForThis() is not { } trace) return null;

            var source = trace.TopEvent.TagRanges;

            // Create a new tags object.
            TagRanges tagRanges = new TagRanges();
            var totalWidth = (int)context.ParamArray[0];

            // We don't need to pad left if our total field length is not more than our current length
            var stringBuilder = (string)context.ThisObject;
            // Padding characters are added on the left, so the original tags move right by
            // totalWidth minus the current length.
            var length = totalWidth - stringBuilder.Length;

            // A width not greater than the current length adds no padding, and tags stay where
            // they were.
            if (length > 0)
            {
                // Add the entire string as a paddingLeft
                tagRanges.AddAndShiftTagRangeRight(source, length);
            }
            else
            {
                tagRanges.AddTagRanges(source);
            }

            return tagRanges;
        }
    }
}
