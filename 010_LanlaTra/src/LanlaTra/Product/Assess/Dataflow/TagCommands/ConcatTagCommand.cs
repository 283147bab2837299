/*
 * Merges the tag ranges of the string arguments in argument order. Each tracked string's tags are
 * offset by the total length of the string arguments before it, which matches where they sit in
 * their concatenation.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    public class ConcatTagCommand : ITagCommand
    {
        /// <inheritdoc />
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            int totalLength = 0;
            var finalTags = new TagRanges();
            for (int ptrIndex = 0; ptrIndex < context.ParamArray.Length; ptrIndex++)
            {
                // Non-string and null arguments are skipped and do not advance the offset; for
                // ("abc", "de") the tags of "de" are shifted right by 3.
                var obj = context.ParamArray[ptrIndex] as string;
                if (obj == null)
                {
                    continue;
                }

                if (tracking.IsParameterTracked(ptrIndex))
                {
                    AssessTrace objStrTrace = tracking.GetTraceForParameter(ptrIndex);
                    if(objStrTrace != null)
                    {
                        TagRanges objTags = objStrTrace.TopEvent.TagRanges;
                        finalTags.AddAndShiftTagRangeRight(objTags, totalLength);
                    }

                }
                totalLength += obj.Length;
            }
            return finalTags;
        }
    }
}
