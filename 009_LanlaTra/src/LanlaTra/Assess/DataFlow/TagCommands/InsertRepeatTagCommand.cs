/*
 * Computes tags after a string (ParamArray[1]) is inserted ParamArray[2] times at index
 * ParamArray[0]: the instance's ranges are opened by the total inserted length, then the string's
 * own ranges are added once per copy.
 */
using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class InsertRepeatTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var count = (int)context.ParamArray[2];
            if (count <= 0)
                return null;

            var str = context.ParamArray[1]?.ToString();
            if (string.IsNullOrEmpty(str))
                return null;

            var insertIndex = (int) context.ParamArray[0];

            TagRanges retTagRanges = null;

            AssessTrace trace = tracking.GetTraceForThis();
            if (trace != null)
            {
                retTagRanges = new TagRanges();
                retTagRanges.AddTagRanges(trace.TopEvent.TagRanges);
                // Inserting "ab" three times at index 5 opens a gap of 6 starting at 5.
                retTagRanges.Insert(insertIndex, str.Length * count); // inserts space for the count of strings
            }

            // An untracked inserted string leaves only the shifted instance ranges, or null.
            if(!tracking.IsParameterTracked(1))
                return retTagRanges;  // just return what there is

            var paramObj = tracking.GetTraceForParameter(1);
            if (paramObj != null)
            {
                if(retTagRanges == null)
                    retTagRanges = new TagRanges();

                // Each copy sits one string length further on, so in the example above the
                // parameter's ranges are added at 5, 7 and 9.
                for (var j = 0; j < count; j++)
                {
                    var shiftIndex = insertIndex + (str.Length*j);
                    retTagRanges.AddAndShiftTagRangeRight(paramObj.TopEvent.TagRanges, shiftIndex);
                }
            }

            return retTagRanges;
        }
    }
}
