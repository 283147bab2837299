/*
 * Scores 3 when a name from XssConstants.CommonFunctions is followed by a backtick or
 * parenthesised part, with optional comments or spaces between. FunctionCall must also judge the
 * text from that match onward a valid argument expression; otherwise the score is 0. Regex matches
 * over the whole value are tried in order until one passes.
 */
using LanlaTra.Sensors.Rasp.Rules.Xss;
using LanlaTra.Sensors.Rasp.Rules.Xss.Evaluator.Searchers;
using System.Text.RegularExpressions;

namespace LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator.Searchers
{
    public class NativeFunctionExecutionSearcher : CustomSearcher
    {

        private Regex _pattern;

        /// <summary>
        /// Manual search of a common function executing natively
        /// </summary>
        public NativeFunctionExecutionSearcher() : base("CS-EXP-2")
        {
            _pattern = new PatternBuilder()
                .AnyOfTheseStringLiterals(XssConstants.CommonFunctions.ToArray())
                .SomeOrNoBlockCommentsAndSpaces()
                .MatchesOneOfThesePatterns(
                    "(`.*`)",
                    @"(\(.*\))" //parenthesis
                    )
                .Build();
        }

        public override int ImpactOf(string value)
        {
            MatchCollection nativeFunctions = _pattern.Matches(value);
            foreach (Match match in nativeFunctions)
            {
                // Parsing starts at the match index, so the parsed text holds the function name
                // and everything after it.
                FunctionCall call = FunctionCall.Parse(value.Substring(match.Index));

                // These produce more than a few false positives, so keep the validations
                if (call.LooksLikeValidArgumentExpression())
                {
                    return 3;
                }
            }
            return 0;
        }
    }
}
