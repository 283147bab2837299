using System;
using System.IO;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands.JoinCommands
{
    public class PathCombineTagCommand : BaseJoinTagCommand
    {
        private static readonly string DirectorySeparatorString = Path.DirectorySeparatorChar.ToString();

        public PathCombineTagCommand() : base(0)
        {
        }

        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            // When the paths arrive as one array, the shared separator-aware join is used with no
            // separator string. As in Path.Combine, no separator follows an empty element or one
            // that already ends with a separator, so each element is measured with its own.
            if (context.ParamArray[0] is string[] toJoin)
            {
                return JoinWithSeparatorTagRanges(tracking,
                    Array.ConvertAll(toJoin, s => string.IsNullOrEmpty(s) || s.EndsWith(DirectorySeparatorString) ? s : s + DirectorySeparatorString),
                    0, toJoin.Length, null, 0);
            }

            var result = new TagRanges();
            var currentStart = 0;
            for (var index = 0; index < context.ParamArray.Length; index++)
            {
                if (!(context.ParamArray[index] is string toJoinVal)) continue;

                if (tracking.IsParameterTracked(index))
                {
                    AssessTrace trace = tracking.GetTraceForParameter(index);
                    if (trace != null)
                    {
                        var paramTagRanges = trace.TopEvent.TagRanges;
                        result.AddAndShiftTagRangeRight(paramTagRanges, currentStart);
                    }
                }

                // An empty part or a part that already ends with the separator adds no separator,
                // so the next part starts right after it. For "a\" then "b", "b" starts at 2, not 3.
                var endsWithSep = toJoinVal.EndsWith(DirectorySeparatorString);
                if (toJoinVal.Length == 0 || endsWithSep)
                {
                    currentStart += toJoinVal.Length;
                    continue;
                }

                // Any other part is followed by one separator, so for "a" then "b" on Windows, "b"
                // starts at 1 + 1 = 2.
                currentStart += toJoinVal.Length + DirectorySeparatorString.Length;
            }

            return result;
        }
    }
}
