/*
 * Adjusts the instance's tags for left padding by shifting them right by the number of padding
 * characters added, which carry no tags.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Method:   string string.PadLeft(int totalWidth, char paddingChar);
    /// Commands: Tag this =&gt; PadLeftCommand =&gt; Return
    /// </summary>
    public class PadLeftCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            for (var thisTraceRanges = tracking.GetTraceForThis(); thisTraceRanges != null; thisTraceRanges = null)
            {
                var result = new TagRanges();

                var totalWidth = (int)context.ParamArray[0];

                // The instance must be a string; any other type makes this cast throw.
                var thisString = (string)context.ThisObject;

                // With "abc" and width 5 the difference is 2. A width no larger than the length
                // adds no padding, so the tags are copied unchanged.
                var difference = totalWidth - thisString.Length;
                if (difference <= 0)
                {
                    result.AddTagRanges(thisTraceRanges.TopEvent.TagRanges);
                    return result;
                }

                result.AddAndShiftTagRangeRight(thisTraceRanges.TopEvent.TagRanges, difference);

                return result;
            }

            return null;
        }
    }
}
