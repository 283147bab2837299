/*
 * Rebuilds the tags of "this" after a character replace by passing the string before the call
 * (ThisObject) and the returned string to TagRanges.ReplaceChar. A non-string on either side
 * arrives as null, and an untraced "this" gives null.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ReplaceCharTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var traceThis = tracking.GetTraceForThis();
            if (traceThis == null)
            {
                return null;
            }

            var destinationTags = new TagRanges();
            destinationTags.ReplaceChar(traceThis.TopEvent.TagRanges, context.ThisObject as string, context.ReturnObject as string);
            return destinationTags;
        }
    }
}
