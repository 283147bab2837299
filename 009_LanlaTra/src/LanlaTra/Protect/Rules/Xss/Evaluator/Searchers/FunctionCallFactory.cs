/*
 * Splits a candidate call such as "alert(1)" into a FunctionCall: the name is the leading run of
 * letters, and the expression is everything after the first "(" or backtick, trimmed, with
 * concatenations rewritten when a '+' is present. Both regexes are built once per factory, and
 * every FunctionCall it returns shares the words regex.
 */
using System.Text.RegularExpressions;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class FunctionCallFactory
    {
        private readonly Regex xssConcatRegex;
        private readonly Regex multipleWordsRegex;

        public FunctionCallFactory(RegexFactory regexFactory)
        {
            xssConcatRegex = regexFactory.Create(XssConstants.ConcatPattern, false, true);
            multipleWordsRegex = regexFactory.Create(@"[a-zA-Z]+\s+[a-zA-Z]+", false, true);
        }

        public FunctionCall Create(string s)
        {
            int nameEnd = FindFunctionNameEnd(s);
            int parameterBracket = FindParameterBracket(s);

            // Returns null when the text has no "(" or backtick, or when it is made only of
            // letters; a leading non-letter gives nameEnd 0 and an empty name.
            if (parameterBracket == -1 || nameEnd == -1)
            {
                return null;
            }

            string functionName = s.Substring(0, nameEnd);

            string expression = TrimExpression(s, parameterBracket);

            return new FunctionCall(functionName, expression, multipleWordsRegex);
        }

        private string TrimExpression(string value, int closingBracket)
        {
            // Counts the characters after the bracket. For "alert(1)" the bracket is at 5, so
            // length is 8 - 5 - 1 = 2 and the expression is "1)", which keeps the closing
            // parenthesis. A bracket in the last position gives an empty expression.
            int length = (value.Length - closingBracket) - 1;
            string expression = value.Substring(closingBracket + 1, length).Trim();
            if (expression.IndexOf("+", System.StringComparison.Ordinal) != -1)
            {
                expression = XssConstants.ReplaceConcat(xssConcatRegex, expression);
            }

            return expression;
        }

        private static int FindParameterBracket(string value)
        {
            for (int i = 0; ; i++)
            {
                if (i >= value.Length)
                {
                    return -1;
                }

                char c = value[i];
                if (c == '`')
                {
                    return i;
                }

                if (c == '(')
                {
                    return i;
                }
            }
        }

        private static int FindFunctionNameEnd(string value)
        {
            for (int i = 0; ; i++)
            {
                if (i >= value.Length)
                {
                    return -1;
                }

                if (!char.IsLetter(value[i]))
                {
                    return i;
                }
            }
        }
    }
}
