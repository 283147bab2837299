using DalteNo.Policy.Dataflow;
using System.Diagnostics;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Represents a range of a string which has the same tag.
    /// </summary>
    public readonly struct TagRange
    {
        /// <summary>
        /// Index in the string at which the tag begins.
        /// </summary>
        public int Start { get; }

        /// <summary>
        /// Index in the string after which the tag ends.
        /// </summary>
        public int Stop { get; }

        /// <summary>
        /// The tag associated with this range.
        /// </summary>
        public EventTag Tag { get; }

        /// <summary>
        /// Creates a TagRange, which holds the start and stop value of the sub-string which has the same tag.
        /// </summary>
        /// <param name="start">Where the range starts</param>
        /// <param name="stop">Where the range ends</param>
        /// <param name="tag">The tag</param>
        public TagRange(int start, int stop, EventTag tag)
        {
            Start = start;
            Stop = stop;
            Tag = tag;
        }

        /// <summary>
        /// Used to get the TagRange relative to the sub-string.
        /// The new TagRange uses the same tag.
        /// </summary>
        /// <param name="start">Where the sub-string starts in the original string</param>
        /// <param name="length">The length of the sub-string</param>
        /// <param name="subsetTagRange">The outputted new range</param>
        /// <returns>True if the new range could be retrieved, otherwise False</returns>
        public bool TryCreateSubset(int start, int length, out TagRange subsetTagRange)
        {
            // Stop is inclusive, like the range bounds; for start 3 and length 4 the sub-string
            // covers indices 3 to 6.
            var stop = start + length - 1;

            switch (CompareRange(start, stop))
            {
                // Range begins before the sub-string and ends inside it
                case TagRangeRelationship.RangeLowspan:
                    {
                        // Example: range (1, 4) against sub-string 3..6 gives (0, 1).
                        var newRangeStop = Stop - start;
                        subsetTagRange = new TagRange(0, newRangeStop, Tag);
                        return true;
                    }

                case TagRangeRelationship.RangeEqual:
                    {
                        var newRangeStart = Start - start;
                        // When start is 0, Start equals newRangeStart and Stop is kept; otherwise
                        // both ends are shifted by start.
                        var newRangeStop = Start == newRangeStart && Stop == stop ? Stop : Stop - start;
                        subsetTagRange = new TagRange(newRangeStart, newRangeStop, Tag);
                        return true;
                    }

                case TagRangeRelationship.RangeHighspan:
                    {
                        var newRangeStart = Start - start;
                        // A range that runs past the sub-string's end is clipped to the last index
                        // of the sub-string.
                        var newRangeStop = length - 1;
                        subsetTagRange = new TagRange(newRangeStart, newRangeStop, Tag);
                        return true;
                    }

                case TagRangeRelationship.RangeWithin:
                    {
                        var newRangeStart = Start - start;
                        // The stop is shifted by start, so a range that ends early inside the
                        // sub-string keeps its end.
                        var newRangeStop = Stop - start;
                        subsetTagRange = new TagRange(newRangeStart, newRangeStop, Tag);
                        return true;
                    }

                // No new ranges to store
                case TagRangeRelationship.RangeBelow:
                case TagRangeRelationship.RangeAbove:
                    {
                        subsetTagRange = default;
                        return false;
                    }
                // Range covers the whole sub-string
                case TagRangeRelationship.RangeWithout:
                    {
                        subsetTagRange = new TagRange(0, length - 1, Tag);
                        return true;
                    }
                // RangeUnknown lands here and returns false.
                default:
                    {
                        subsetTagRange = default;
                        break;
                    }
            }

            return false;
        }

        /// <summary>
        /// Used to get the TagRange's relationship to the sub string.
        /// <para>See <see cref="TagRangeRelationship"/> for more information.</para>
        /// </summary>
        /// <param name="start">Where the sub-string starts</param>
        /// <param name="stop">Where the sub-string ends</param>
        /// <returns>The relationship of this range to the sub-string.</returns>
        public TagRangeRelationship CompareRange(int start, int stop)
        {
            // Checks run in order, and the first match wins; an exact match is classified as
            // RangeWithin before the RangeEqual check is reached.
            if (Start < start && Stop < start)
            {
                return TagRangeRelationship.RangeBelow;
            }

            if (Start < start && (Stop >= start && Stop <= stop))
            {
                return TagRangeRelationship.RangeLowspan;
            }

            if (Start >= start && (Start <= stop && Stop <= stop))
            {
                return TagRangeRelationship.RangeWithin;
            }

            if (Start < start && Stop > stop)
            {
                return TagRangeRelationship.RangeWithout;
            }

            if (Start >= start && (Start <= stop && Stop > stop))
            {
                return TagRangeRelationship.RangeHighspan;
            }

            if (Start > stop && Stop > stop)
            {
                return TagRangeRelationship.RangeAbove;
            }

            // An exact match is classified as RangeWithin above, so this is not reached for it.
            if (Start == start && Stop == stop)
            {
                return TagRangeRelationship.RangeEqual;
            }

            return TagRangeRelationship.RangeUnknown;
        }

        /// <summary>
        /// Used for debugging.
        /// </summary>
        /// <returns>String representation of this TagRange.</returns>
        public override string ToString()
        {
            return $"{EventTagStringConverter.GetEventTag(Tag)}: ({Start}, {Stop})";
        }
    }

    /// <summary>
    /// Returns predefined TagRange values.
    /// </summary>
    public static class TagRangeHelper
    {
        /// <summary>
        /// Non-string sources have no character positions, so -1, -1 marks a range with no span;
        /// these instances are shared and handed out by value.
        /// </summary>
        private static TagRange _taintedSource = new TagRange(-1, -1, EventTag.Untrusted);
        private static TagRange _xssSource = new TagRange(-1, -1, EventTag.Xss);

        /// <summary>
        /// Returns the TagRange of a non object tag (Untrusted tag).
        /// </summary>
        /// <returns>The predefined untrusted TagRange.</returns>
        public static TagRange GetTaintedTagRangeForNonObjectSource()
        {
            return _taintedSource;
        }

        /// <summary>
        /// Returns the TagRange of the desired non-string tag.
        /// </summary>
        /// <param name="tag">The tag of the range.</param>
        /// <returns>A TagRange for the given tag.</returns>
        public static TagRange GetTagRangeForNonStringSource(EventTag tag)
        {
            if (tag == EventTag.Xss)
            {
                return _xssSource;
            }
            // Tags other than Xss get a new range with the same -1 bounds.
            return new TagRange(-1, -1, tag);
        }
    }
}
