using System;
using System.Text.RegularExpressions;
using System.Threading;
using DalteNo.Logs;
using LanlaTra.Product.Protect.Rules;


namespace LanlaTra.Protect.Rules
{
    /// <summary>
    /// Base class of custom searchers.
    /// </summary>
    public abstract class CustomSearcher : ICustomSearcher
    {
        /// <summary>
        /// Regex that looks for anything -- A function call such as exampleFunction()
        /// </summary>
        protected internal static Regex FunctionPattern = new Regex(@"\(.*\)", RegexOptions.Compiled);

        /// <summary>
        /// Matches against some comments and spaces -- Example of comment: /* This is a comment */.
        /// </summary>
        public const string BlockCommentsAndSpaces = @"(?:\s*)(?:\/\*.*\*\/)?(?:\s*)";

        protected CustomSearcher(string id)
        {
            Id = id;
        }

        /// <summary>
        /// unique string identifying the searcher
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Checks if this is a function call. For example. this would return false for input of "whatever",
        /// and return true for "whatever()"
        /// </summary>
        /// <param name="value">full value in which to look for the match</param>
        /// <param name="match">the match to check for; the end of the match</param>
        /// <returns>whether after the match is a function call</returns>
        protected internal virtual bool HasFunctionCallAfterwards(string value, Match match)
        {
            // The function pattern is searched from the end of the match onward, so any "(...)"
            // later in the value counts, not only one directly after the match.
            int indexOfMatchEnd = match.Index + match.Length;
            if (indexOfMatchEnd < value.Length && FunctionPattern.Match(value, indexOfMatchEnd).Success)
            {
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            return Id;
        }

        /// <summary>
        /// Given a regex (either pattern or the custom searcher pattern), as well as an index
        /// for the regex to start, calls match. If the regex's match timeout is surpassed, it logs the
        /// pattern and returns null.
        /// </summary>
        /// <param name="pattern">the regex used to match</param>
        /// <param name="value">the value to match on with regex</param>
        /// <param name="index">the index that the regex starts at (used in the match call)</param>
        /// <param name="patternName">name of the pattern, used when displaying error so we know what pattern errors out</param>
        /// <returns></returns>
        public Match DoesPatternMatch(
            Regex pattern,
            string value,
            int index,
            string patternName)
        {
            try
            {
                // This throws only if the regex was built with a match timeout. Other exceptions
                // propagate to the caller.
                return pattern.Match(value, index);
            }
            catch (RegexMatchTimeoutException)
            {
                // skip this pattern, but log as something to fix
                Logging.LogDebug(() => $"Pattern '{patternName}' took longer than {pattern.MatchTimeout.TotalMilliseconds}ms to execute." +
                    "and was cancelled to protect the client application. This may cause a false-negative.");
            }
            // A null result means the pattern timed out, which is different from a failed Match,
            // so callers must check for null.
            return null;
        }

        /// <summary>
        /// <see cref="ICustomSearcher.ImpactOf(string, CancellationToken)"/>
        /// </summary>
        public abstract int ImpactOf(string value, CancellationToken cancellationToken);
    }
}
