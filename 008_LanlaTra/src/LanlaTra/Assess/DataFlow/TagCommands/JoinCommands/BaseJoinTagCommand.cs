using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    /// <summary>
    /// Base class for the JoinBits commands
    /// </summary>
    public abstract class BaseJoinTagCommand : ITagCommand
    {
        /// <summary>
        /// Index into ParamArray of the string[] being joined; it is also the key used to look up
        /// each element's trace.
        /// </summary>
        private readonly int _collectionParameterIndex;

        protected BaseJoinTagCommand(int collectionParameterIndex)
        {
            _collectionParameterIndex = collectionParameterIndex;
        }

        public abstract TagRanges Execute(ref DataFlowContext context, TrackingContext tracking);

        /// <summary>
        /// Safe extraction of the collection parameter
        /// </summary>
        /// <param name="context">The Assess DataFlow Context</param>
        /// <returns>The collection parameter as a string array</returns>
        protected string[] GetStringArrayParameter(ref DataFlowContext context)
        {
            // The "as" cast yields null when the argument is missing or not a string[]. Callers
            // turn that into a null result.
            return context.ParamArray[_collectionParameterIndex] as string[];
        }

        /// <summary>
        /// Joins TagRanges replacing zero-width tags with a separator
        /// </summary>
        /// <param name="context">The Assess DataFlow Context</param>
        /// <param name="tracking">The Assess Tracking Context</param>
        /// <param name="separatorParameterIndex">Index of the separator parameter</param>
        /// <param name="stringArray">String Array of split out items.</param>
        /// <param name="arrayIndex">Start position to pull from string array</param>
        /// <param name="arrayCount">Length of string array to pull from</param>
        /// <returns>The joined tags</returns>
        protected TagRanges JoinTagRanges(
            ref DataFlowContext context,
            TrackingContext tracking,
            int separatorParameterIndex,
            string[] stringArray,
            int arrayIndex,
            int arrayCount)
        {
            // A non-string or empty separator counts as length 0, so items are placed back to
            // back.
            var separator = context.ParamArray[separatorParameterIndex] as string;
            var separatorTagRanges = default(TagRanges);
            var separatorLength = string.IsNullOrEmpty(separator) ? 0 : separator.Length;
            // Separator tags come from the trace of parameter 0. With no trace, separators still
            // advance the offset but add no tags.
            var separatorTrace = tracking.GetTraceForParameter(0);
            if (separatorTrace != null)
            {
                separatorTagRanges = separatorTrace.TopEvent.TagRanges;
            }

            return JoinWithSeparatorTagRanges(
                tracking,
                stringArray,
                arrayIndex,
                arrayCount,
                separatorTagRanges,
                separatorLength);
        }

        /// <summary>
        /// Joins TagRanges replacing zero-width tags with a separator
        /// </summary>
        /// <param name="tracking">The Assess Tracking Context</param>
        /// <param name="stringArray">String Array of split out items</param>
        /// <param name="startIndex">The index to begin processing at</param>
        /// <param name="arrayCount">The number of items to process in string array</param>
        /// <param name="separatorTagRanges">Tag ranges of a string separating the array items after being joined.</param>
        /// <param name="separatorLength">The length of the separator string</param>
        /// <returns>The joined tags</returns>
        protected TagRanges JoinWithSeparatorTagRanges(
            TrackingContext tracking,
            string[] stringArray,
            int startIndex,
            int arrayCount,
            TagRanges separatorTagRanges,
            int separatorLength)
        {
            // Start position in the joined string of the next piece; it grows by each item's
            // length and each separator's length.
            var offset = 0;
            var joinedTagRanges = new TagRanges();
            for (var i = 0; i < arrayCount; i++)
            {
                var index = startIndex + i;
                // startIndex + arrayCount must stay within the array, or the indexer throws
                // IndexOutOfRangeException.
                var collectionString = stringArray[index];
                // Null or empty items add no tags and no length, but a separator still follows
                // them. For ["ab", null, "cde"] with ",", the item "cde" is shifted to 4.
                if (!string.IsNullOrEmpty(collectionString))
                {
                    var trace = tracking.GetTraceForCollectionParameter(_collectionParameterIndex, index);
                    if (trace != null)
                    {
                        joinedTagRanges.AddAndShiftTagRangeRight(trace.TopEvent.TagRanges, offset);
                    }

                    offset += collectionString.Length;
                }

                // Separator tags are only added between items, so the last item is never followed
                // by separator tags.
                if (separatorTagRanges != null && i < (arrayCount - 1))
                {
                    // Put separator in all but the last iteration
                    joinedTagRanges.AddAndShiftTagRangeRight(separatorTagRanges, offset);
                }

                // Advances on every iteration, including after the last item; the final value is
                // not used.
                offset += separatorLength;
            }

            return joinedTagRanges;
        }
    }
}
