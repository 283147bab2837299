using Antlr4.Runtime.Misc;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    /// <summary>
    /// <para>
    /// The interval object of a semantic SQL finding is a representation of the offending region in the SQL.
    /// </para>
    /// <para>
    /// The interval, start and end offsets, positions the start of a SQL finding at the end of a character rather
    /// than the beginning of the character as the ANTLR toolchain has provided in the past
    /// (see https://github.com/antlr/antlr4/issues/2624).  We're safe using intervals for the SQL above because
    /// SQL finding scope generaly spans more than one character.
    /// </para>
    /// </summary>
    public struct FindingInterval
    {
        /// <summary>
        /// Offsets come straight from the ANTLR interval, so End is inclusive; a region covering
        /// characters 4 to 9 stores 4 and 9.
        /// </summary>
        private readonly long m_start;
        private readonly long m_end;

        public long Start
        {
            get
            {
                return m_start;
            }
        }

        public long End
        {
            get
            {
                return m_end;
            }
        }

        public FindingInterval(long start, long end)
        {
            m_start = start;
            m_end = end;
        }

        /// <summary>
        /// Copies the ANTLR interval's a and b fields unchanged as start and end.
        /// </summary>
        public FindingInterval(Interval interval)
        {
            m_start = interval.a;
            m_end = interval.b;
        }

        public override string ToString()
        {
            // Formats as "(start..end)", for example "(4..9)".
            return $"({Start}..{End})";
        }
    }
}
