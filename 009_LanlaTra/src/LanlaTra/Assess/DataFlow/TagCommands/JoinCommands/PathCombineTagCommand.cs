using System;
using System.IO;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    public class PathCombineTagCommand : BaseJoinTagCommand
    {
        /// <summary>
        /// Cached once so every call compares and measures against the same separator, which is one
        /// character long.
        /// </summary>
        private static readonly string separatorString = Path.DirectorySeparatorChar.ToString();       // System.IO.Path.DirectorySeparatorChar

        public PathCombineTagCommand()
            : base(0)
        {
        }

        /// <summary>
        /// Shifts each tracked argument's tag ranges to where that argument lands in the joined
        /// path.
        /// </summary>
        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            // Some of the overloads of System.IO.Path.Combine takes in a string array, so we have to convert that to list of objects
            var partsOfPath = context.ParamArray[0] as string[];
            // With a string array argument, the shared join helper handles the whole array with a
            // separator after each part that is not empty and does not already end with one, as
            // Path.Combine does.
            if (partsOfPath != null)
                return JoinWithSeparatorTagRanges(tracking, Array.ConvertAll(partsOfPath, p => string.IsNullOrEmpty(p) || p.EndsWith(separatorString) ? p : p + separatorString), 0, partsOfPath.Length, null, 0);

            var tagRanges = new TagRanges();
            var offset = 0;

            // Parameter index i is kept even when parts are skipped, so tracking lookups stay
            // aligned with the original arguments.
            for (var i = 0; i < context.ParamArray.Length; i++)
            {
                var part = context.ParamArray[i] as string;
                // Null or non-string arguments add nothing to the result and do not advance the
                // offset.
                if (part == null)
                    continue;

                var endsWithSeparator = part.EndsWith(separatorString);

                if (tracking.IsParameterTracked(i))
                {
                    var trace = tracking.GetTraceForParameter(i);
                    if (trace != null)
                        tagRanges.AddAndShiftTagRangeRight(trace.TopEvent.TagRanges, offset);
                }

                // For "a" then "b", "a" adds 1 + 1 for the separator, so tags of "b" move right by
                // 2. For "a\" then "b", only 2 is added, since no separator is inserted; nor is one
                // after an empty part.
                if (part.Length == 0 || endsWithSeparator)
                    offset += part.Length;
                else
                    offset += part.Length + separatorString.Length;
            }

            return tagRanges;
        }
    }
}
