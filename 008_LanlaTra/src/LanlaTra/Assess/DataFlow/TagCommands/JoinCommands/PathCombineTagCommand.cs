using System;
using System.IO;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    /// <summary>
    /// Labels the result of Path.Combine by placing each tracked argument's tag ranges at the
    /// offset where that argument lands in the joined path.
    /// </summary>
    public class PathCombineTagCommand : BaseJoinTagCommand
    {
        private static readonly string DirectorySeparatorString;

        public PathCombineTagCommand() : base(0)
        {
        }

        /// <summary>
        /// The separator string is built once per process and shared by every instance.
        /// </summary>
        static PathCombineTagCommand()
        {
            var directorySeparatorChar = Path.DirectorySeparatorChar;
            DirectorySeparatorString = directorySeparatorChar.ToString();
        }

        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var strArray = context.ParamArray[0] as string[];
            if (strArray != null)
            {
                // A string array in the first slot is the params-array form, so the whole array is
                // joined with a separator after each element that is not empty and does not already
                // end with one, as Path.Combine does.
                var parts = Array.ConvertAll(strArray, s => string.IsNullOrEmpty(s) || s.EndsWith(DirectorySeparatorString) ? s : s + DirectorySeparatorString);
                return JoinWithSeparatorTagRanges(tracking, parts, 0, parts.Length, null, 0);
            }
            var map = new TagRanges();
            var index1 = 0;
            var j = 0;
            while (j < context.ParamArray.Length)
            {
                if (context.ParamArray[j] is string param)
                {
                    // Checked before the tracking test because untracked arguments must still
                    // advance the offset.
                    var flag = param.Length == 0 || param.EndsWith(DirectorySeparatorString);
                    if (tracking.IsParameterTracked(j))
                    {
                        var paramTrace = tracking.GetTraceForParameter(j);
                        if (paramTrace != null)
                        {
                            var tagRanges = paramTrace.TopEvent.TagRanges;
                            // The argument's ranges move right by the number of characters that
                            // come before it in the result.
                            map.AddAndShiftTagRangeRight(tagRanges, index1);
                        }
                    }
                    // With a one-character separator, "a" then "b" puts "b" at 2, and "a" plus
                    // separator then "b" also puts "b" at 2. An empty argument adds no separator,
                    // and non-string arguments never move the offset.
                    index1 = !flag
                            ? index1 + (param.Length + DirectorySeparatorString.Length)
                            : index1 + param.Length;
                }
                ++j;
            }
            return map;
        }
    }
}
