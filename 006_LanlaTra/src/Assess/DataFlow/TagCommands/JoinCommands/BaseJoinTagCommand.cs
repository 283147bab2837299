/*
 * Computes the tag ranges of a joined string from the traces of its input strings, for commands
 * whose collection argument sits at a fixed parameter index. Subclasses fetch the array with
 * GetStringArrayParameter, then call JoinTagRanges, which also reads the separator argument, or
 * JoinWithSeparatorTagRanges directly with a fixed separator width. Each element's ranges are
 * shifted right to its offset in the output, and the separator's ranges are placed between
 * elements.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    /// <summary>
    /// Base class for Commands used as part of DataFlowRules to create TagRanageMap instances
    /// for a method call that adds a string to a .Net collection type (i.e.. String.Join,
    /// String.Concat (with an array of strings), or Path.Combine) that has had string objects added to it.
    /// </summary>
    public abstract class BaseJoinTagCommand : ITagCommand
    {
        private readonly int _collectionParameterIndex;

        protected BaseJoinTagCommand(int collectionParameterIndex)
        {
            _collectionParameterIndex = collectionParameterIndex;
        }

        public abstract TagRanges Execute(ref DataFlowContext context, TrackingContext tracking);

        protected string[] GetStringArrayParameter(ref DataFlowContext context)
        {
            // Yields null when the argument is not a string[], which the shown subclasses treat as
            // nothing to tag.
            return context.ParamArray[_collectionParameterIndex] as string[];
        }

        protected TagRanges JoinTagRanges(ref DataFlowContext context, TrackingContext tracking, int separatorParameterIndex, string[] stringArray, int arrayIndex, int arrayCount)
        {
            var separator = context.ParamArray[separatorParameterIndex] as string;
            // A null or empty separator has width 0, so elements are placed back to back.
            var separatorLength = 0;
            if (!string.IsNullOrEmpty(separator))
            {
                separatorLength = separator.Length;
            }
            TagRanges separatorTagRanges = null;
            // The separator's trace is read from parameter 0; without one, no separator tags are
            // added but its width still counts.
            var separatorTrace = tracking.GetTraceForParameter(0);
            if (separatorTrace != null)
            {
                separatorTagRanges = separatorTrace.TopEvent.TagRanges;
            }

            return JoinWithSeparatorTagRanges(tracking, stringArray, arrayIndex, arrayCount, separatorTagRanges, separatorLength);
        }

        protected TagRanges JoinWithSeparatorTagRanges(TrackingContext tracking, string[] stringArray, int startIndex, int arrayCount, TagRanges separatorTagRanges, int separatorLength)
        {
            var joinTagRanges = new TagRanges();
            var currentIndex = 0;
            var charIndex = 0;
            // Separator tags go only between elements, never after the last one.
            var trailingSeparatorIndex = arrayCount - 1;
            // Example: ["ab", "", "cd"] with separator ",": "ab" shifts by 0 and charIndex goes 2
            // then 3; "" adds nothing and charIndex goes 4; "cd" shifts by 4, matching "ab,,cd".
            for (var stringArrayIndex = 0; stringArrayIndex < arrayCount; stringArrayIndex++)
            {
                // startIndex plus arrayCount must stay within the array, or the indexer throws.
                var index = startIndex + stringArrayIndex;
                var currentStringValue = stringArray[index];
                if (!string.IsNullOrEmpty(currentStringValue))
                {
                    // The trace is looked up by the element's index in the whole array, not its
                    // position in the subset.
                    var currentTraceContext = tracking.GetTraceForCollectionParameter(_collectionParameterIndex, index);
                    if (currentTraceContext != null)
                    {
                        joinTagRanges.AddAndShiftTagRangeRight(currentTraceContext.TopEvent.TagRanges, charIndex);
                    }
                    charIndex += currentStringValue.Length;
                }
                if (separatorTagRanges != null && stringArrayIndex < trailingSeparatorIndex)
                {
                    joinTagRanges.AddAndShiftTagRangeRight(separatorTagRanges, charIndex);
                }

                // The separator width is added even after a null or empty element, since the
                // joined output still contains that separator.
                charIndex += separatorLength;
            }

            return joinTagRanges;
        }
    }
}
