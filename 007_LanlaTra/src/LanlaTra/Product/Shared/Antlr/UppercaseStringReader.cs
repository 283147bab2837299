#nullable enable
namespace LanlaTra.Product.Shared.Antlr
{
    using System.IO;

    public class UppercaseStringReader : StringReader
    {
        /// <summary>
        /// ToUpperInvariant ignores the current culture, so the uppercased text does not depend on the locale.
        /// </summary>
        public UppercaseStringReader(string s) : base(s.ToUpperInvariant())
        {
        }
    }
}
