using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// For a StringBuilder char replace, context.Original holds the builder's text before the call
    /// and ThisObject the builder after it; each is read by that role.
    /// </summary>
    public class ReplaceStringBuilderCharTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var traceThis = tracking.GetTraceForThis();
            if (traceThis == null)
            {
                return null;
            }

            var tags = traceThis.TopEvent.TagRanges;

            var destinationTags = new TagRanges();
            // A direct cast, so a value in Original that is not a string throws here.
            var oldChar = (string) context.Original;
            var newChar = context.ThisObject.ToString();
            destinationTags.ReplaceChar(tags, oldChar, newChar);
            return destinationTags;
        }
    }
}
