using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Maps a StringBuilder's tag ranges through Replace(char, char), using the pre-call text saved
    /// in context.Original.
    /// </summary>
    public class ReplaceStringBuilderCharTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            AssessTrace trace = tracking.GetTraceForThis();

            if (trace is null)
            {
                return null;
            }

            TagRanges oldTagRanges = trace.TopEvent.TagRanges;
            
            // unlike String.Replace(), StringBuilder.Replace() can be tricky in that string length can change as part of overloads,
            //  e.g. StringBuilder.Replace("ABC", "ABC", indexReplaceBegin, replacementLength)
            // to get around this, we can just use context.Original, which preserves the original StringBuilder value pre-Replace, as far as this invocation

            var stringBuilderOld = (string)context.Original;
            // ThisObject is the builder after the call, so this is its post-Replace text.
            var stringBuilderNew = context.ThisObject.ToString();

            TagRanges newTagRanges = new TagRanges();

            // The old text is passed before the new one, the same order as for
            // string.Replace(char, char).
            newTagRanges.ReplaceChar(oldTagRanges, stringBuilderOld, stringBuilderNew);

            return newTagRanges;
        }
    }
}
