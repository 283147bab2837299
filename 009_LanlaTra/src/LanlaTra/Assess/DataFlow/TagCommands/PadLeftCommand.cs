using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Works out the markers for left padding to a total width.
    /// </summary>
    public class PadLeftCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForThis();
            if (trace == null) // return or just assert for now
                return null;

            var newTagRanges = new TagRanges();
            var paddingWidth = (int) context.ParamArray[0];
            var thisString = (string) context.ThisObject;
            // The width is the total length and not the pad count. A width of 8 on a 5-character
            // string shifts the markers right by 3.
            if (paddingWidth <= thisString.Length)
            {
                // no padding is added, the tags stay where they are
                newTagRanges.AddTagRanges(trace.TopEvent.TagRanges);
            }
            else
            {
                // move the tags to the right index
                var startIndex = paddingWidth - thisString.Length;
                newTagRanges.AddAndShiftTagRangeRight(trace.TopEvent.TagRanges, startIndex);
            }


            return newTagRanges;
        }
    }
}
