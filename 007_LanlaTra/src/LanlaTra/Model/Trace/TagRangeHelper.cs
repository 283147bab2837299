using DalteNo.Policy.Dataflow;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Helper functionality for TagRange
    /// </summary>
    public static class TagRangeHelper
    {
        /// <summary>
        /// Start -1 marks a tag over the whole object, whatever Stop holds. The struct is readonly,
        /// so sharing these instances is fine.
        /// </summary>
        private static TagRange _taintedSource = new TagRange(-1, -1, EventTag.Untrusted);
        private static TagRange _xssSource = new TagRange(-1, -1, EventTag.Xss);

        /// <summary>
        /// To allow lazy aggregation, the convention we'll use is that any TaintRange that begins at -1
        /// (regardless of the value of its stopping integer) will be viewed as a taintrange over the entire
        /// object.
        /// It's slightly more expensive to create and destroy
        /// these objects over and over, so I'm going to stick some static values inside this class and
        /// return those instead.
        /// </summary>
        /// <returns>TaintRange struct with tag</returns>
        public static TagRange GetTaintedTagRangeForNonObjectSource()
        {
            return _taintedSource;
        }

        /// <summary>
        /// Creates a TaintRange for the given Tag type, when assigning an instance of a primitive to the
        /// Tag. For an XSS Tag the shared static range is returned, otherwise a new range over the entire object.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public static TagRange GetTagRangeForNonStringSource(EventTag tag)
        {
            if (tag == EventTag.Xss)
            {
                return _xssSource;
            }
            // Tags other than Xss get a new whole-object range, built with the same -1 convention.
            return new TagRange(-1, -1, tag);
        }
    }
}
