using System;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// TagRange describes the start, end values in string of contiguous tagged source in a string, and a Tag description of
    /// that tagged source
    /// Indicates that a range of a string has untrusted data
    /// When propagation occurs, you need to create a new object for each region
    /// with identical tags
    /// </summary>
    public class TagRange
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public TagRange()
        {
        }

        /// <summary>
        /// TagRange Constructor
        /// </summary>
        /// <param name="start">Start offset in string for this tag</param>
        /// <param name="stop">End offset in string for this tag</param>
        /// <param name="tag">Name of tag relates to source of this data</param>
        public TagRange(int start, int stop, string tag)
        {
            Start = start;
            Stop = stop;
            Tag = tag;
        }

        /// <summary>
        /// Conveneince routine to compare one range with another
        /// </summary>
        /// <param name="start">Start offset</param>
        /// <param name="stop">Stop offset</param>
        /// <returns>Relationship of this range to the given range</returns>
        public TagRangeRelationship CompareRange(int start, int stop)
        {
            // Parent   Below   (  )
            if (Start < start && Stop < start)
            {
                return TagRangeRelationship.RANGE_BELOW;
            }

            // Parent
            //      (   )
            if ((Start < start && Stop >= start) && (Stop <= stop))
            {
                return TagRangeRelationship.RANGE_LOWSPAN;
            }

            // Parent  Within
            //          ( )
            if (Start >= start && Start <= stop && Stop <= stop)
            {
                return TagRangeRelationship.RANGE_WITHIN;
            }

            // Parent
            //       (         )
            if (Start < start && Stop > stop)
            {
                return TagRangeRelationship.RANGE_WITHOUT;
            }

            // Parent H
            //            ( )
            if (Start >= start && Start <= stop && Stop > stop)
            {
                return TagRangeRelationship.RANGE_HIGHSPAN;
            }

            // Parent   Range
            //                ( )
            if (Start > stop && Stop > stop)
            {
                return TagRangeRelationship.RANGE_ABOVE;
            }

            if (Start == start && Stop == stop)
            {
                return TagRangeRelationship.RANGE_EQUAL;
            }

            return TagRangeRelationship.RANGE_UNKNOWN;
        }


        /// <summary>
        /// Start offset in a string where this tagged range is valid
        /// If this range is used without a string, offsets are invalid and should be -1 
        /// </summary>
        public int Start { get; set; }

        /// <summary>
        /// Ending offset in a string where this tagged range is valid, non-inclusive, meaning the string at this
        /// offset is not invalid by this tag.
        /// If this range is used without a string, offsets are invalid and should be -1 
        /// </summary>
        public int Stop { get; set; }

        /// <summary>
        /// Tag name to determine the source of this data. Depends on the source propagator. Source here is tag describing
        /// the string between first and last with tag between
        /// general tag constants can be found in Policy and are also fetched from server at time of registration
        /// </summary>
        public string Tag { get; set; }
    }
}
