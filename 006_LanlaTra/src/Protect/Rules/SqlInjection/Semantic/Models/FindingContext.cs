using Antlr4.Runtime.Misc;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    /// <summary>
    /// An interval and the query text inside that interval.
    /// </summary>
    public struct FindingContext
    {
        public string Text { get; }
        public FindingInterval Interval { get; }

        /// <summary>
        /// Pairs the matched query text with its position so a finding can be mapped back to the
        /// query.
        /// </summary>
        public FindingContext(string text, FindingInterval interval)
        {
            Text = text;
            Interval = interval;
        }

        public override string ToString() => $"{Interval}: {Text}";
    }

    /// <summary>
    /// An interval, which abstracts the ANTLR.Interval class.
    /// </summary>
    public struct FindingInterval
    {
        public long Start { get; }
        public long End { get; }

        public FindingInterval(long start, long end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Copies the start and end of an ANTLR interval, so callers outside the parser need not
        /// depend on ANTLR types.
        /// </summary>
        public FindingInterval(Interval interval)
        {
            Start = interval.a;
            End = interval.b;
        }

        public override string ToString() => $"({Start}..{End})";
    }

}
