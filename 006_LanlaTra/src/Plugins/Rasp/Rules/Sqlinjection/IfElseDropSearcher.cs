/*
 * Scores a value 2 when it contains else followed by drop and one of several object kinds, with
 * optional block comments and spaces between them, and 0 otherwise.
 */
using System.Text.RegularExpressions;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;

namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection {

    public class IfElseDropSearcher : CustomSearcher {

        private static Regex Pattern;

        public IfElseDropSearcher()
            : base("SQLI-IFB-1") {

            // Pattern is static, so every construction rebuilds and replaces the regex shared by
            // all instances.
            Pattern = Builder()
                .Literally("else")
                .SomeOrNoBlockCommentsAndSpaces()
                .Literally("drop")
                .SomeOrNoBlockCommentsAndSpaces()
                .AnyOfTheseStringLiterals("function", "table", "sequence", "index", "database")
                .Build();
        }

        public override int ImpactOf(string value) {
            int impact = 0;

            if (Pattern.IsMatch(value)) {
                impact = 2;
            }

            return impact;
        }
    }
}
