using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    /// <summary>
    /// Base for the string.Join commands; each subclass chooses which parameter holds the string
    /// array.
    /// </summary>
    public abstract class BaseJoinTagCommand : ITagCommand
    {
        private readonly int collectionParameterIndex;

        public abstract TagRanges Execute(ref DataFlowContext context, TrackingContext tracking);

        protected BaseJoinTagCommand(int collectionParameterIndex)
        {
            this.collectionParameterIndex = collectionParameterIndex;
        }

        protected string[] GetStringArrayParameter(ref DataFlowContext context)
        {
            // Returns null when that parameter is null or not a string[].
            return context.ParamArray[collectionParameterIndex] as string[];
        }

        /*
         * Used by methods such as string.Join(string separator, string[] value) or string.Join(string separator, string[] value, int startIndex, int count)
         * where the TagRange objects for the string arguments must be shifted to accommodate for the length of the separator 
         */
        protected TagRanges JoinTagRanges(ref DataFlowContext context, TrackingContext tracking, int separatorParameterIndex, string[] stringArray, int arrayIndex, int arrayCount)
        {
            // Despite its name, this holds the separator string taken from
            // separatorParameterIndex.
            var previousCollectionParameter = context.ParamArray[separatorParameterIndex] as string;

            int previousCollectionParameterLength = 0;

            // tag ranges are not shifted for a separator of null or an empty string
            if (!string.IsNullOrEmpty(previousCollectionParameter))
            {
                previousCollectionParameterLength = previousCollectionParameter.Length;
            }

            TagRanges parameterTags = default;

            // The separator's tags are always read from parameter 0, whatever
            // separatorParameterIndex is.
            var param0Trace = tracking.GetTraceForParameter(0);
            if (param0Trace != null)
            {
                parameterTags = param0Trace.TopEvent.TagRanges;
            }
            
            return JoinWithSeparatorTagRanges(tracking, stringArray, arrayIndex, arrayCount, parameterTags, previousCollectionParameterLength);
        }

        /// <summary>
        /// Builds the joined string's ranges from arrayCount elements starting at startIndex,
        /// shifting each by the text placed before it.
        /// </summary>
        protected TagRanges JoinWithSeparatorTagRanges(TrackingContext tracking, string[] stringArray, int startIndex, int arrayCount, TagRanges separatorTagRanges, int separatorLength)
        {
            var returnValueRangesToMoveRight = new TagRanges();
            
            int returnIndex = 0;

            // A count of 0 makes this -1, so the loop does not run and the result is empty.
            int lastIndex = arrayCount - 1;
            // there is no separator to the right of the last index

            for (int k = 0; k < lastIndex + 1; k++)
            {
                /*
                 * Traverse Count amounts from start_index.
                 * Add TagRange value if element is not empty string (preserves trace-knowledge until we Concat(string) explicitly).
                 * Add Separator TagRange value(s) by traversing the Length of the string value at the current index.
                 */
                int traceIndex = startIndex + k;

                // startIndex + arrayCount must not exceed the array length, or this indexing
                // throws.
                var value = stringArray[traceIndex];

                // value argument can be empty string ""
                if (!string.IsNullOrEmpty(value))
                {
                    // must traverse the length of the string
                    var traceForCollectionArgument = tracking.GetTraceForCollectionParameter(collectionParameterIndex, traceIndex);
                    if (traceForCollectionArgument != null)
                    {
                        returnValueRangesToMoveRight.AddAndShiftTagRangeRight(traceForCollectionArgument.TopEvent.TagRanges, returnIndex);
                    }

                    // Null and empty elements add no length and no tags, but the separator after
                    // them is still counted.
                    returnIndex += value.Length;
                }

                // string.Join() extension methods do not shift for null or empty strings, such as:
                // "\0".Length, or "".Length
                if (separatorTagRanges != null && k < lastIndex)
                {
                    // A separator is tagged only between elements, never after the last one.
                    returnValueRangesToMoveRight.AddAndShiftTagRangeRight(separatorTagRanges, returnIndex);
                }
                // we need to increment for the length of the separator, and we should do it once per invocation
                returnIndex += separatorLength;
            }

            return returnValueRangesToMoveRight;
        }
    }
}
