/*
 * Builds the tag ranges of a string produced by joining the string array passed as the first
 * argument. Each element's trace tags are shifted right by the combined length of the elements
 * before it. A missing argument array or a first argument that is not a string array yields null.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// This class is specifically for concatenating a string array.
    /// </summary>
    public class ConcatArrayTagCommand : ITagCommand
    {
        /// <inheritdoc />
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            if (context.ParamArray == null)
            {
                return null;
            }
            var strObjs = context.ParamArray[0] as string[];
            if (strObjs == null)
            {
                return null;
            }

            var finalTags   = new TagRanges();
            var totalLength = 0;
            for (var strIndex = 0; strIndex < strObjs.Length; strIndex++)
            {
                string strObj = strObjs[strIndex];
                if (string.IsNullOrEmpty(strObj))
                {
                    continue;
                }

                // Example: for {"ab", "", "cde"} the tags of "cde" are shifted by 2, since the
                // empty element is skipped and adds no length.
                AssessTrace objStrTrace = tracking.GetTraceForCollectionParameter(0, strIndex);
                if (objStrTrace != null)
                {
                    finalTags.AddAndShiftTagRangeRight(objStrTrace.TopEvent.TagRanges, totalLength);
                }
                totalLength += strObj.Length;
            }

            return finalTags;
        }
    }
}
