using Antlr4.Runtime.Misc;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    /// <summary>
    /// Contains additional info where a suspicious function was found
    /// </summary>
    public readonly struct FindingContext
    {
        /// <summary>
        /// Text is the matched query fragment; Interval gives where that fragment sits in the
        /// query, and ToString prints the interval first.
        /// </summary>
        public string Text { get; }
        public FindingInterval Interval { get; }

        public FindingContext(string text, FindingInterval interval)
        {
            Text = text;
            Interval = interval;
        }

        public override string ToString()
        {
            return $"{Interval}: {Text}";
        }
    }
}
