#nullable enable
namespace LanlaTra.Product.Shared.Antlr
{
    using System.IO;

    public class UppercaseStringReader : StringReader
    {
        /// <summary>
        /// ToUpper uses the current culture, so the uppercased text can depend on the locale.
        /// </summary>
        public UppercaseStringReader(string s) : base(s.ToUpper())
        {
        }
    }
}
