using System;
using System.IO;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands
{
    public class PathCombineTagCommand : BaseJoinTagCommand
    {
        private static readonly string DirectorySeparatorString = Path.DirectorySeparatorChar.ToString();

        public PathCombineTagCommand()
            : base(collectionParameterIndex: 0)
        { }

        public override TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            var values = context.ParamArray[0] as string[];
            if (values != null)
            {
                // When a single string array is passed, the shared join logic is used with no
                // separator value. As in Path.Combine, no separator follows an empty element or one
                // that already ends with a separator, so each element is measured with its own.
                var parts = Array.ConvertAll(values, value => string.IsNullOrEmpty(value) || value.EndsWith(DirectorySeparatorString) ? value : value + DirectorySeparatorString);
                return JoinWithSeparatorTagRanges(tracking, parts, 0, parts.Length, separatorTagRanges: null, 0);
            }

            // Separate string arguments are handled here. Null arguments add no ranges and do not
            // advance the offset.
            TagRanges tagRanges = new TagRanges();
            int totalPositionOffset = 0;
            int j;
            for (j = 0; j < context.ParamArray.Length; j++)
            {
                var arg = context.ParamArray[j] as string;
                if (arg is null)
                {
                    continue;
                }

                if (tracking.IsParameterTracked(j))
                {
                    var argTrace = tracking.GetTraceForParameter(j);
                    if (argTrace != null)
                    {
                        var argRanges = argTrace.TopEvent.TagRanges;
                        // A tracked argument's ranges are shifted right by the combined length of
                        // the earlier parts. For example, with "a" and "b" the second part starts
                        // at offset 2, which is "a" plus one separator.
                        tagRanges.AddAndShiftTagRangeRight(argRanges, totalPositionOffset);
                    }
                }

                // No separator is counted after an empty part or a part that already ends with one.
                // This keeps the offsets in line with the joined output.
                bool argEndsWithSeparator = arg.EndsWith(DirectorySeparatorString);
                if (arg.Length == 0 || argEndsWithSeparator)
                {
                    totalPositionOffset += arg.Length;
                }
                else
                {
                    totalPositionOffset += arg.Length + DirectorySeparatorString.Length;
                }
            }
            return tagRanges;
        }
    }
}
