using LanlaTra.Product.Protect.Rules.Xss;
using LanlaTra.Product.Protect.Rules.Evaluators;
using System.Text.RegularExpressions;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Factory class for creating a <see cref="FunctionCall"/>.
    /// </summary>
    public class FunctionCallFactory
    {
        private readonly Regex _concatPattern;
        private readonly Regex _multipleWordsPattern;

        /// <summary>
        /// Create a new <see cref="FunctionCallFactory"/>
        /// </summary>
        /// <param name="regexFactory">Factory for creating regex with global timeouts.</param>
        public FunctionCallFactory(RegexFactory regexFactory)
        {
            _concatPattern = regexFactory.Create(XssConstants.ConcatPattern, false, true);
            _multipleWordsPattern = regexFactory.Create(@"[a-zA-Z]+\s+[a-zA-Z]+", false, true);
        }

        /// <summary>
        /// Create a new <see cref="FunctionCall"/>.
        /// </summary>
        /// <param name="s">Value to create.</param>
        /// <returns><see cref="FunctionCall"/> for the given value.</returns>
        public FunctionCall Create(string s)
        {
            // The name is the run of leading letters. For "alert(1)", the name is "alert" and the
            // opening bracket is at 5.
            int firstNonLetter = GetFirstNonLetter(s);
            int firstParentheses = GetFirstParentheses(s);
            // This returns null when there is no "(" or backtick, or when the string is letters
            // only.
            if (firstParentheses == -1 || firstNonLetter == -1)
            {
                return null;
            }

            string name = s.Substring(0, firstNonLetter);
            string expression = FindExpression(s, firstParentheses);
            return new FunctionCall(name, expression, _multipleWordsPattern);
        }

        private string FindExpression(string s, int parenthesesStart)
        {
            // The expression runs to the end of the string, so it keeps the closing bracket and
            // any trailing text. For "alert(1)": length 8-5-1=2, giving "1)".
            int exprLength = s.Length - parenthesesStart - 1;
            string expression = s.Substring(parenthesesStart + 1, exprLength).Trim();

            // Concatenations are folded only when a '+' is present.
            if (expression.IndexOf("+", System.StringComparison.OrdinalIgnoreCase) != -1)
            {
                expression = XssConstants.ReplaceConcat(_concatPattern, expression);
            }

            return expression;
        }

        // Get the first parentheses in the string.
        private static int GetFirstParentheses(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '`' || c == '(')
                {
                    return i;
                }
            }

            return -1;
        }

        // Get the first character in the string that is not a letter.
        private static int GetFirstNonLetter(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsLetter(s[i]) == false)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
