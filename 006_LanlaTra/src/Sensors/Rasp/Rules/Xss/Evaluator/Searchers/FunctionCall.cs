/*
 * Splits text such as "name(args)" into a function name and an argument expression, and judges
 * whether that expression looks like real arguments. Parse returns null unless the string contains
 * an opening '(' or backtick. Name is the run of letters before the first non-letter. Expression
 * is everything after the opening character, trimmed, with ConcatPattern matches removed when it
 * contains '+'. LooksLikeValidArgumentExpression rejects expressions with two whitespace-separated
 * words and no quotes.
 */
using System.Text.RegularExpressions;
using DalteNo.Utilities;
using LanlaTra.Sensors.Rasp.Rules.Xss.Evaluator;

namespace LanlaTra.Sensors.Rasp.Rules.Xss.Evaluator.Searchers
{
    public class FunctionCall
    {
        public string Name { get; set; }
        public string Expression { get; set; }

        private static Regex MULTIPLE_WORDS = new Regex("[a-zA-Z]+\\s+[a-zA-Z]+", RegexOptions.Compiled);

        private static char[] QUOTES = new char[] { '\'', '"' };

        public static FunctionCall Parse(string s)
        {
            FunctionCall functionCall = null;
            int nonLetter = GetFirstNonLetter(s);
            int parenthesisIndex = GetFirstParentheses(s);
            if (parenthesisIndex != -1 && nonLetter != -1)
            {
                functionCall = new FunctionCall();
                // The name ends at the first non-letter, which can come before the parenthesis:
                // "a.b(x)" gives Name "a", and "(x)" gives an empty Name.
                functionCall.Name = s.Substring(0, nonLetter);
                // Takes everything up to the end of the string, so the closing parenthesis is
                // kept. For "alert(1)", parenthesisIndex is 5, endOffset is 8 - 5 - 1 = 2 and
                // Expression is "1)".
                int endOffset = s.Length - parenthesisIndex - 1;
                string expr = s.Substring(parenthesisIndex + 1, endOffset).Trim();
                if (expr.IndexOf("+") != -1)
                {
                    expr = XssConstants.ConcatPattern.Replace(expr, string.Empty);
                }

                functionCall.Expression = expr;
            }

            return functionCall;
        }

        private static int GetFirstParentheses(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backtick counts as an opening, so tagged template text like "alert`1`" also
                // parses.
                if (c == '`' || c == '(')
                {
                    return i;
                }
            }

            return -1;
        }

        private static int GetFirstNonLetter(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (!char.IsLetter(s[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        public bool LooksLikeValidArgumentExpression()
        {
            bool seemsValid = true;

            if (HasMultipleUnquotedBarewords())
            {
                seemsValid = false;
            }

            return seemsValid;
        }

        /// <summary>
        ///   Returns true if this function has multiple barewords in the arguments and not quotes.
        /// </summary>
        private bool HasMultipleUnquotedBarewords()
        {
            bool matches = false;
            if (!StringUtil.ContainsAnyChar(Expression, QUOTES))
            {
                // For example, foo bar (two bare words) matches and is judged invalid, while 'foo
                // bar' contains a quote and is not checked.
                matches = MULTIPLE_WORDS.IsMatch(Expression);
            }

            return matches;
        }
    }
}
