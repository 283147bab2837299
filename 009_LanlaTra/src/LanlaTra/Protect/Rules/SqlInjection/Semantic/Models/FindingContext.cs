namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    /// <summary>
    /// The context object of a semantic SQL finding (finding bearing context) is a textual description (the text) of
    /// the finding's offending region along with the region's coordinates (the interval) relative to the source (the
    /// source is the SQL as input to the analyzer).
    /// </summary>
    public struct FindingContext
    {
        /// <summary>
        /// Holds the offending SQL text and where it sits in the source; both are fixed at
        /// construction.
        /// </summary>
        private readonly string m_text;
        private readonly FindingInterval m_interval;

        public string Text
        {
            get
            {
                return m_text;
            }
        }
        
        public FindingInterval Interval
        {
            get
            {
                return m_interval;
            }
        }

        public FindingContext(string text, FindingInterval interval)
        {
            m_text = text;
            m_interval = interval;
        }

        /// <summary>
        /// Renders as the interval followed by the text, for example "(4..9): 1 = 1".
        /// </summary>
        public override string ToString()
        {
            return $"{Interval}: {Text}";
        }
    }
}
