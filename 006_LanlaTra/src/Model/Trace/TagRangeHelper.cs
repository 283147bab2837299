namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// For use by the agent to keep track of outside data, such as Files, networks, or
    /// sources that don't otherwise pertain to writing OR reading from a string.
    /// </summary>
    /// <remarks>
    /// No constructors, no description
    /// </remarks>
    public static class TagRangeHelper
    {       
        /// <summary>
        /// One shared instance is handed to every caller, so changing its fields changes every
        /// range that uses it.
        /// </summary>
        private static TagRange _taintedSource = new TagRange(-1, -1, "UNTRUSTED");
        private static TagRange _xssSource = new TagRange(-1, -1, "CROSS_SITE");

        public static TagRange GetTaintedTagRangeForNonObjectSource()
        {
            return _taintedSource;
        }

        public static TagRange GetTagRangeForNonStringSource(string tag)
        {
            if (tag == "CROSS_SITE")
            {
                return _xssSource;
            }

            // Offsets of -1 mark a range with no string position; any tag other than CROSS_SITE
            // gets a new object on each call.
            return new TagRange(-1, -1, tag);
        }
    }

}
