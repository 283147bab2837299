using System.IO;

namespace LanlaTra.Antlr
{
    public class UppercaseStringReader : StringReader
    {
        /// <summary>
        /// ToUpper uses the current culture, so the result of uppercasing may depend on the
        /// thread's culture.
        /// </summary>
        public UppercaseStringReader(string s) : base(s.ToUpper()) {}
    }
}
