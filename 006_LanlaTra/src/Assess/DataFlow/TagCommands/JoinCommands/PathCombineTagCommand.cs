using System;
using System.IO;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    /// <summary>
    /// DataFlow tag command to handle case of System.IO.Path.Combine, or other path combining by and array of strings
    /// in which input strings are attached to a subset of the output string.
    /// </summary>
    public class PathCombineTagCommand : BaseJoinTagCommand
    {
        private static readonly string DirectorySeparatorString;

        public PathCombineTagCommand() :base(0) { }

        /// <summary>
        /// The array overload joins like String.Join. Separators are one DirectorySeparatorString
        /// wide and untagged, and as in Path.Combine none follows an empty element or one that
        /// already ends with a separator, so each element is measured with its own.
        /// </summary>
        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            if (context.ParamArray[0] is string[] strings) return JoinWithSeparatorTagRanges(tracking, Array.ConvertAll(strings, s => string.IsNullOrEmpty(s) || s.EndsWith(DirectorySeparatorString) ? s : s + DirectorySeparatorString), 0, strings.Length, null, 0);

            // Create a "Path Sink" map
            var tagRange = new TagRanges();

            var pathIndex = 0;
            // Each string argument is placed at the running offset. Non-string parameters are
            // skipped and take no width.
            for (var paramIndex = 0; paramIndex < context.ParamArray.Length; paramIndex++)
            {
                // We assume all parameters are string or string[]
                if (!(context.ParamArray[paramIndex] is string path)) continue;

                // An empty path or one that already ends with the separator gets none added, so
                // offsets stay aligned with the combined result.
                var skip = path.Length == 0 || path.EndsWith(DirectorySeparatorString);

                if(tracking.IsParameterTracked(paramIndex))
                {
                    var trace = tracking.GetTraceForParameter(paramIndex);
                    if(trace != null)
                    {
                        var traceTagRanges = trace.TopEvent.TagRanges;
                        tagRange.AddAndShiftTagRangeRight(traceTagRanges, pathIndex);
                    }
                }

                if (skip)
                {
                    pathIndex += path.Length;
                }
                else
                {
                    pathIndex += path.Length + DirectorySeparatorString.Length;
                }
            }

            return tagRange;
        }

        static PathCombineTagCommand()
        {
            // A one-character string built from the platform separator, read by EndsWith and the
            // width math.
            DirectorySeparatorString = "" + Path.DirectorySeparatorChar;
        }
    }
}
