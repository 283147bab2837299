/*
 * Scores an input 3 when one static regex matches anywhere in it, and 0 otherwise. The regex is
 * built once from the literal exec, optional block comments or spaces, sp_OA and at least four
 * letters.
 */
using System.Text.RegularExpressions;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;

namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection
{
    public class TSQLExecSearcher : CustomSearcher
    {
        private static Regex pattern =
            new PatternBuilder()
                .Literally("exec")
                .SomeOrNoBlockCommentsAndSpaces()
                .Literally("sp_OA")
                .LettersAtLeast(4)
                .Build();

        private const string SearcherId = "CS-TSQL-1";

        public TSQLExecSearcher() : base(SearcherId)
        {
        }

        public override int ImpactOf(string value)
        {
            if (!pattern.IsMatch(value))
            {
                return 0;
            }

            return 3;
        }
    }
}
