using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Tags a left pad: the pad characters are untagged, so the original tags move right by the
    /// number of pad characters added.
    /// </summary>
    public class PadLeftCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var traceThis = tracking.GetTraceForThis();
            if (traceThis == null)
            {
                return null;
            }

            var totalLength = (int)context.ParamArray[0];
            var destTags = new TagRanges();
            var thisString = (string) context.ThisObject;
            //if Length is less than or equal, we add the whole string. If greater than, we need to adjust target of tags
            if (totalLength <= thisString.Length)
            {
                destTags.AddTagRanges(traceThis.TopEvent.TagRanges);
            }
            else
            {
                // Padding "abc" to 8 adds 5 characters, so a tag on 0..2 moves to 5..7.
                var paddedLength = totalLength - thisString.Length;
                destTags.AddAndShiftTagRangeRight(traceThis.TopEvent.TagRanges, paddedLength);
            }
            return destTags;
        }
    }
}
