/*
 * Holds a function name and the argument text that follows its opening bracket, and judges that
 * text. The expression is flagged only when it has no quote character and the shared words pattern
 * finds two letter runs separated by whitespace.
 */
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.Utilities;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class FunctionCall
    {
        private readonly string name;
        private readonly string expression;

        private Regex regExPattern;

        private static readonly char[] tellTaleXSSQuotingChars = new char[]
        {
            '\'',
            '"'
        };

        private string ExecutionTimeoutMessage()
        {
            return
                $"XSS MultipleWords Pattern for {nameof(FunctionCall)} took longer then the configured deadline of {regExPattern.MatchTimeout.TotalMilliseconds}ms to execute, " +
                $"and was cancelled to protect the client application. This may cause a false-negative.";
        }

        public string Name
        {
            get { return name; }
        }

        public string Expression
        {
            get { return expression; }
        }

        public FunctionCall(string name, string expression, Regex multipleWordsPattern)
        {
            this.name = name;
            this.expression = expression;
            regExPattern = multipleWordsPattern;
        }

        /// <summary>
        /// Example: "'x')" contains a quote, so this returns true; "foo bar)" has no quote and
        /// matches the words pattern, so it returns false; "1)" has no quote and no match, so it
        /// returns true; a regex timeout also gives true.
        /// </summary>
        public bool LooksLikeValidArgumentExpression()
        {
            return !DoesExpressionLookLikeAValidXssArgument();
        }

        private bool DoesExpressionLookLikeAValidXssArgument()
        {
            if (StringUtil.ContainsAnyChar(Expression, tellTaleXSSQuotingChars))
            {
                return false;
            }

            return DoesPatternMatchMultipleWords();
        }

        private bool DoesPatternMatchMultipleWords()
        {
            try
            {
                return regExPattern.IsMatch(Expression);
            }
            catch (RegexMatchTimeoutException)
            {
                // The message is built inside a lambda, so the string is only formatted if the
                // logger invokes it.
                Logging.LogDebug(() => ExecutionTimeoutMessage());
            }
            return false;
        }
    }
}
