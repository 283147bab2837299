using Antlr4.Runtime.Misc;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    /// <summary>
    /// Whitespace insensitive interval in given input query.
    /// </summary>
    public struct FindingInterval
    {
        /// <summary>
        /// Zero-based position for start of non-whitespace searching.
        /// </summary>
        public long Start { get; }

        /// <summary>
        /// Zero-based position for end of non-whitespace searching.
        /// </summary>
        public long End { get; }

        public FindingInterval(long start, long end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Takes the ANTLR interval bounds a and b as Start and End unchanged, so both stay
        /// zero-based.
        /// </summary>
        public FindingInterval(Interval interval) : this(interval.a, interval.b)
        {

        }

        public override string ToString()
        {
            // Example: an interval from 3 to 10 prints as "(3..10)", which FindingContext prefixes
            // to the text.
            return $"({Start}..{End})";
        }
    }
}
