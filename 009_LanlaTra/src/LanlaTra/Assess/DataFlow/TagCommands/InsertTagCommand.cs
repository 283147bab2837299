/*
 * Computes tags after inserting a string (ParamArray[1]) at index ParamArray[0]: existing instance
 * ranges are opened by the string's length, and the string's own ranges are added starting at the
 * insertion index.
 */
using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class InsertTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            // The argument is read through ToString, so a non-string counts by its text length;
            // null or empty text returns null.
            var str = context.ParamArray[1]?.ToString();

            if (string.IsNullOrEmpty(str))
                return null;

            var insertIndex = (int) context.ParamArray[0];

            TagRanges retTagRanges = null;

            var trace = tracking.GetTraceForThis();
            if (trace != null)
            {
                retTagRanges = new TagRanges();
                retTagRanges.AddTagRanges(trace.TopEvent.TagRanges);
                // Inserting "abc" at 4 opens a gap of 3 from index 4, into which the parameter's
                // ranges are later added at offset 4.
                retTagRanges.Insert(insertIndex, str.Length); // inserts space for the count of strings
            }

            if (!tracking.IsParameterTracked(1))
                return retTagRanges; // just return what there is

            var paramObj = tracking.GetTraceForParameter(1);
            if (paramObj == null)
                return retTagRanges;

            if (retTagRanges == null)
                retTagRanges = new TagRanges();

            retTagRanges.AddAndShiftTagRangeRight(paramObj.TopEvent.TagRanges, insertIndex);

            return retTagRanges;
        }
    }
}
