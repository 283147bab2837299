using DalteNo.Logs;
using DalteNo.Utilities;
using System.Text.RegularExpressions;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Representation of a function call for XSS validation.
    /// </summary>
    public class FunctionCall
    {
        private static readonly char[] QUOTES = new char[] { '\'', '"' };
        private Regex _multipleWordsPattern;

        /// <summary>
        /// Constructs the function call with the name and expression.
        /// </summary>
        /// <param name="name">Name of the function.</param>
        /// <param name="expression">Expression being passed to the function.</param>
        /// <param name="multipleWordsPattern">Regex for searching for multiple words.</param>
        public FunctionCall(string name, string expression, Regex multipleWordsPattern)
        {
            Name = name;
            Expression = expression;
            _multipleWordsPattern = multipleWordsPattern;
        }

        /// <summary>
        /// Name of the function being called.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Expression of what is being passed to the function.
        /// </summary>
        public string Expression { get; }

        /// <summary>
        /// Checks the state of the expression passed to the function to see if it looks like a proper
        /// argument.
        /// </summary>
        /// <returns>True if it looks like valid argument expression, false otherwise.</returns>
        public bool LooksLikeValidArgumentExpression()
        {
            return !HasMultipleUnquotedBarewords();
        }

        private bool HasMultipleUnquotedBarewords()
        {
            // Any quote makes the expression count as a valid argument, whatever words it holds.
            if (StringUtil.ContainsAnyChar(Expression, QUOTES))
            {
                return false;
            }

            return HasMultipleWords();
        }

        private bool HasMultipleWords()
        {
            try
            {
                // For example, "hello world)" matches and is not treated as a valid argument,
                // while "1)" is.
                return _multipleWordsPattern.IsMatch(Expression);
            }
            catch (RegexMatchTimeoutException)
            {
                // A timeout is treated as "no multiple words", so the expression is judged a valid
                // argument.
                Logging.LogDebug(() => $"XSS MultipleWords Pattern for {nameof(FunctionCall)} took longer then the configured deadline of {_multipleWordsPattern.MatchTimeout.TotalMilliseconds}ms to execute, "
                    + "and was cancelled to protect the client application. This may cause a false-negative.");
            }
            return false;
        }
    }
}
