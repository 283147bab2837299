/*
 * Combines the instance's tags with tags from part of an inserted char array (ParamArray[1]). The
 * instance's ranges are copied and passed to Insert with ParamArray[0] and ParamArray[3]; the
 * parameter's ranges are cut by Subset with ParamArray[2] and ParamArray[3], then added at offset
 * ParamArray[0].
 */
using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class InsertSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var newChars = context.ParamArray[1] as char[];
            // A null, non-char[] or empty array returns null before any trace is read.
            if (newChars == null || newChars.Length == 0)
                return null;

            var length = (int) context.ParamArray[0];
            var startIndex = (int) context.ParamArray[2];
            var insertIndex = (int) context.ParamArray[3];

            // Stays null when neither the instance nor the parameter has a trace, so the caller
            // gets null rather than an empty set.
            TagRanges retTagRanges = null;

            AssessTrace trace = tracking.GetTraceForThis();
            if (trace != null)
            {
                retTagRanges = new TagRanges();
                retTagRanges.AddTagRanges(trace.TopEvent.TagRanges);
                retTagRanges.Insert(length, insertIndex); // inserts space for the count of strings
            }

            if (!tracking.IsParameterTracked(1))
                return retTagRanges; // just return what there is

            AssessTrace paramTrace = tracking.GetTraceForParameter(1);
            if (paramTrace != null)
            {
                if (retTagRanges == null)
                    retTagRanges = new TagRanges();

                var tagRanges = new TagRanges();
                tagRanges.Subset(paramTrace.TopEvent.TagRanges, startIndex, insertIndex);
                retTagRanges.AddAndShiftTagRangeRight(tagRanges,length);
            }

            return retTagRanges;
        }
    }
}
