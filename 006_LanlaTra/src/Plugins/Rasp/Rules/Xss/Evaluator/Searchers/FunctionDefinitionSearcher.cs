/*
 * Scores 3 when the builder regex for a function definition matches at or after the first
 * "function", and 0 otherwise. The pattern is function, optional comments or spaces, a
 * parenthesised part and then braces.
 */
using System.Text.RegularExpressions;


namespace LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator.Searchers
{
    public class FunctionDefinitionSearcher : CustomSearcher
    {
        private Regex _pattern;

        /// <summary>
        /// Manual search of a function definition
        /// </summary>
        public FunctionDefinitionSearcher() : base("CS-EXP-1")
        {
            _pattern = new PatternBuilder()
                .Literally("function")
                .SomeOrNoBlockCommentsAndSpaces()
                .Literally("(")
                .Anything()
                .Literally(")")
                .AnythingThenLiterally("{")
                .AnythingThenLiterally("}")
                .Build();
        }

        public override int ImpactOf(string value)
        {
            // IndexOf here is case- and culture-sensitive, and it only picks where the regex
            // starts. The regex can still match a later occurrence.
            int functionDefinition = value.IndexOf("function");
            if (functionDefinition != -1 && _pattern.IsMatch(value, functionDefinition))
            {
                return 3;
            }
            return 0;
        }
    }
}
