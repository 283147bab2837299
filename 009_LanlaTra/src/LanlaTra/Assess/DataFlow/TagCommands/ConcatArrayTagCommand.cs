using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Works out the marker ranges for a string built by joining the strings in the first
    /// parameter, an array, in order.
    /// </summary>
    public class ConcatArrayTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            // params[0] is expected to contain string array that we will concatenate
            var paramArray = context.ParamArray;
            if (paramArray == null) // return or just assert for now
                return null;
            var objArr = context.ParamArray[0] as string[];
            if (objArr == null) // return or just assert for now
                return null;
            var tagRanges = new TagRanges();
            // Start offset of the current element in the joined result; it only advances by the
            // lengths of the elements that contribute characters.
            var index = 0;
            // now we have each string in the array we need to find if there is a tagrange
            for (var i = 0; i < objArr.Length; i++)
            {
                var s = objArr[i];
                // Null or empty elements add no characters, so they neither carry markers nor move
                // the offset.
                if (string.IsNullOrEmpty(s))
                    continue;
                // The trace is looked up by element position i. For {"ab", null, "cd"}, the
                // markers of "cd" come from element 2 and are shifted right by 2.
                var trace = tracking.GetTraceForCollectionParameter(0, i);
                if (trace != null) // add a copy of tags as we will reuse the array state multiple times
                    tagRanges.AddAndShiftTagRangeRight(trace.TopEvent.TagRanges, index);

                // Advancing after the shift keeps each element's ranges relative to its own start.
                // Markers of "xy" at 0..1 land at 3..4 when "abc" comes first.
                index += s.Length;
            }

            return tagRanges;
        }
    }
}
