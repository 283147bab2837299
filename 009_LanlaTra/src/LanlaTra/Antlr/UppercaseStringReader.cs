using System.IO;

namespace LanlaTra.Antlr
{
    public class UppercaseStringReader : StringReader
    {
        /// <summary>
        /// ToUpperInvariant ignores the current culture, so the result of uppercasing does not
        /// depend on the thread's culture.
        /// </summary>
        public UppercaseStringReader(string s) : base(s.ToUpperInvariant()) {}
    }
}
