using DalteNo.Policy.Dataflow;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Stores an eventtag over start to stop of an object
    /// </summary>
    public readonly struct TagRange
    {
        public int Start { get; }
        public int Stop { get; }
        public EventTag Tag { get; }

        public TagRange(int start, int stop, EventTag tag)
        {
            Start = start;
            Stop = stop;
            Tag = tag;
        }

        /// <summary>
        /// Given this taintrange and a range, produce a range corresponding to these taintrange coordinates.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="length"></param>
        /// <param name="subsetTagRange"></param>
        /// <returns></returns>
        public bool TryCreateSubset(int start, int length, out TagRange subsetTagRange)
        {
            // end is inclusive. For example, start 4 and length 3 give end 6.
            int end = start + length - 1;
            // The order of the checks in CompareRange decides which case applies here, since
            // ranges that match several conditions take the first one.
            switch (CompareRange(start, end))
            {
                // An exact match returns no subset.
                case TagRangeRelationship.RangeEqual:
                    subsetTagRange = default;
                    return false;

                case TagRangeRelationship.RangeAbove:
                    {
                        int newStart = 0;
                        int newStop = Stop - start;

                        subsetTagRange = new TagRange(newStart, newStop, Tag);
                    }
                    break;

                // The new coordinates are relative to start, so newStart is negative when the tag
                // begins before the queried range.
                case TagRangeRelationship.RangeBelow:
                    {
                        int newStart = Start - start;
                        int newStop =
                            Start == newStart && Stop == end ?
                                Stop :
                                (Stop - start);

                        subsetTagRange = new TagRange(newStart, newStop, Tag);
                    }
                    break;

                // Both ends are shifted by start, so the tag keeps its own bounds inside the sub-range.
                case TagRangeRelationship.RangeWithin:
                    {
                        int newStart = Start - start;
                        int newStop = Stop - start;

                        subsetTagRange = new TagRange(newStart, newStop, Tag);
                    }
                    break;

                case TagRangeRelationship.RangeWithout:
                    {
                        int newStart = Start - start;
                        int newStop = length - 1;

                        subsetTagRange = new TagRange(newStart, newStop, Tag);
                    }
                    break;

                // Partial overlap at the high end, and any unlisted relationship such as
                // RangeLowspan, give no subset.
                case TagRangeRelationship.RangeHighspan:
                    subsetTagRange = default;
                    return false;

                default:
                    subsetTagRange = default;
                    return false;
            }

            return true;
        }

        /// <summary>
        /// stop is inclusive, and the checks run in order, first match wins.
        /// </summary>
        public TagRangeRelationship CompareRange(int start, int stop)
        {
            // anything less than the current range
            if (Start < start && Stop < start)
                return TagRangeRelationship.RangeBelow;

            // partial overlap at the low end
            if (Start < start && Stop <= stop)
                return TagRangeRelationship.RangeLowspan;

            // fully within our range
            if (Start >= start && Start <= stop && Stop <= stop)
                return TagRangeRelationship.RangeWithin;

            // test complete overlap
            if (Start < start && Stop > stop)
                return TagRangeRelationship.RangeWithout;

            // test for partial overlap
            if (Start >= start && Start <= stop && Stop > stop)
                return TagRangeRelationship.RangeHighspan;

            // This is tested before equality, so a range with Start > stop is classed as above.
            if (Start > stop && Stop > stop)
                return TagRangeRelationship.RangeAbove;

            // exact match
            if (Start == start && Stop == stop)
                return TagRangeRelationship.RangeEqual;

            // Reached only when no earlier condition holds, for example when Start > Stop.
            return TagRangeRelationship.RangeUnknown;
        }

        public override string ToString()
        {
            return string.Format("{0}: ({1}, {2})", EventTagStringConverter.GetEventTag(Tag), Start, Stop);
        }
    }
}
