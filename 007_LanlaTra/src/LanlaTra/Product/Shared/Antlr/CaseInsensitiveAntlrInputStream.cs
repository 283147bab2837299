/*
 * Feeds ANTLR upper-cased text, so lexer rules need only match uppercase letters to accept input
 * in any case.
 */
#nullable enable
namespace LanlaTra.Product.Shared.Antlr
{
    using global::Antlr4.Runtime;

    public class CaseInsensitiveAntlrInputStream : AntlrInputStream
    {
        public CaseInsensitiveAntlrInputStream(string s)
        {
            this.Load(new UppercaseStringReader(s), 1024, 1024);
        }
    }
}
