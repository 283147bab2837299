using LanlaTra.Sensors.Rasp.Rules.Xss;
using System.Text.RegularExpressions;

namespace LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator.Searchers
{
    public class ImmediateFunctionExecutionSearcher : CustomSearcher
    {
        private Regex _pattern;

        /// <summary>
        /// Find immediate function calls on the Function constructor
        /// </summary>
        public ImmediateFunctionExecutionSearcher() : base("CS-EXP-3")
        {
            _pattern = new PatternBuilder()
                .Literally("Function")
                .SomeOrNoBlockCommentsAndSpaces()
                .MatchesOneOfThesePatterns(
                    "\\(.*\\)")//common function signature, ends closing paren
                .SomeOrNoBlockCommentsAndSpaces()
                .MatchesOneOfThesePatterns(
                    "`.*`",//template literal
                    "\\(.*\\)")//parentheses literal
                .Build();

        }

        public override int ImpactOf(string value)
        {
            int functionConstruction = value.IndexOf("Function");
            if (functionConstruction != -1 && _pattern.IsMatch(value, functionConstruction))
            {
                // Skips past the eight letters of "Function" and looks for a '+' after it; when
                // present, concatenation is removed so split names like "al"+"ert" can match the
                // list below.
                functionConstruction = value.IndexOf("+", functionConstruction += 8);
                if (functionConstruction != -1)
                {
                    value = XssConstants.ConcatPattern.Replace(value, string.Empty);//scrub the concat operators out
                }

                // Check the constructed function against a list of common dangerous js functions / objects
                for (int i = 0; i < XssConstants.CommonFunctions.Count; i++)
                {
                    if (value.IndexOf(XssConstants.CommonFunctions[i]) > -1)
                    {
                        return 3;
                    }
                }

                // A Function constructor call that builds no listed dangerous name still scores 2.
                return 2;
            }
            return 0;
        }
    }
}
