/*
 * Feeds the lexer an uppercased copy of the text, so grammar matching ignores case.
 */
using Antlr4.Runtime;

namespace LanlaTra.Antlr
{
    public class CaseInsensitiveAntlrInputStream : AntlrInputStream
    {
        public CaseInsensitiveAntlrInputStream(string s) {
            Load(new UppercaseStringReader(s), 1024, 1024);
        }
    }
}
