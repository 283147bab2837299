namespace LanlaTra.Model.Trace
{
// ReSharper disable once InconsistentNaming
    public enum TagRangeRelationship { RANGE_ABOVE, RANGE_LOWSPAN, RANGE_WITHIN, RANGE_WITHOUT, RANGE_HIGHSPAN, RANGE_BELOW, RANGE_EQUAL, RANGE_UNKNOWN}

    /// <summary>
    /// A tag range lists a start index and stop index, as well as the tag name.
    /// </summary>
    public class TagRange
    {
        /// <summary>
        /// (Required) is the starting index, relative to the source string.
        /// </summary>
        public int Start { get; set;  }

        /// <summary>
        /// (Required) the stop index, relative to the source string.
        /// </summary>
        public int Stop { get; set;  }

        /// <summary>
        /// The name of the tag. There are lots of reserved words that telrario uses in tag names, but any string is allowed.
        /// </summary>
        public string Tag { get; set;  }

        /// <summary>
        /// Empty constructor needs to exist for serialization.
        /// </summary>
        public TagRange()
        {

        }

        /// <summary>
        /// Convenience constructor.
        /// </summary>
        /// <param name="start">starting character index, relative to source string.</param>
        /// <param name="stop">stop character index, relative to source string.</param>
        /// <param name="tag">name of the tag.</param>
        public TagRange(int start, int stop, string tag)
        {
            this.Start = start;
            this.Stop = stop;
            this.Tag = tag;
        }
        
        /// <summary>
        /// The checks run in order and the first match wins. Because of that, an identical range is
        /// reported as RANGE_WITHIN and RANGE_EQUAL is never reached.
        /// </summary>
        public TagRangeRelationship CompareRange(int start, int stop)
        {
            // Stop is inclusive here: a range that ends exactly at start overlaps it.
            if (Start < start && Stop < start)
            {
                return TagRangeRelationship.RANGE_BELOW;
            }

            if (Start < start && Stop >= start && Stop <= stop)
            {
                return TagRangeRelationship.RANGE_LOWSPAN;
            }

            if (Start >= start && Start <= stop && Stop <= stop)
            {
                return TagRangeRelationship.RANGE_WITHIN;
            }

            if (Start < start && Stop > stop)
            {
                return TagRangeRelationship.RANGE_WITHOUT;
            }

            if (Start >= start && Start <= stop && Stop > stop)
            {
                return TagRangeRelationship.RANGE_HIGHSPAN;
            }

            // A range starting exactly at stop is caught by RANGE_HIGHSPAN above, so this case
            // only covers ranges that start after stop.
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
    }

    public static class TagRangeHelper
    {
        /// <summary>
        /// The -1,-1 range is one shared instance returned to every caller, so changing its fields
        /// affects all of them.
        /// </summary>
        private static TagRange _taintedSource = new TagRange(-1, -1, "UNTRUSTED");
        private static TagRange _xssSource = new TagRange(-1, -1, "CROSS_SITE");

        public static TagRange GetTaintedTagRangeForNonObjectSource()
        {
            return _taintedSource;
        }

        /// <summary>
        /// Only the "CROSS_SITE" tag reuses a shared instance; every other tag gets a new range.
        /// </summary>
        public static TagRange GetTagRangeForNonStringSource(string tag)
        {
            if (tag == "CROSS_SITE")
            {
                return _xssSource;
            }
            return new TagRange(-1, -1, tag);
        }
    }
}
