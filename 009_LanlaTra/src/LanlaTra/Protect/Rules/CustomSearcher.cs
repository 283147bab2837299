using System;
using System.Text.RegularExpressions;
using System.Threading;
using DalteNo.Logs;
using NLog;
using LogLevel = NLog.LogLevel;

namespace LanlaTra.Protect.Rules
{
    /// <summary>
    /// <p>
    /// Provides pattern matching facilities for custom rule recipes.
    /// Recipe descriptions are <see href="https://en.wikipedia.org/wiki/Recipe"/>
    /// which detail which assessment steps are required to determine
    /// if user input is an attack.
    /// </p>
    /// 
    /// <p>
    /// <code> RuleBase.ImpactOf() </code> invokes and passes on all
    /// found patterns to <see cref="ImpactOf(string,CancellationToken)"/>
    /// each pattern is invoked independently and individually.
    /// </p>
    /// <p><remarks>
    ///  These ImpactOf methods are not to validate if the pattern
    ///  exists, rather the pattern already exists and within.
    /// </remarks> 
    /// </p>
    /// </summary>
    public abstract class CustomSearcher : ICustomSearcher
    {
        /// <summary>
        /// Treats any whitespace or comments as irrelevant to finding a match
        /// </summary>
        public const string BlockCommentsAndSpaces = @"(?:\s*)(?:\/\*.*\*\/)?(?:\s*)";

        // ReSharper disable once InconsistentNaming
        protected internal static Regex FunctionPattern = new Regex(@"\(.*\)", RegexOptions.Compiled);

        private readonly string exg;
        /// <summary>
        /// Id is fixed at construction and also serves as the ToString result.
        /// </summary>
        public string Id => exg;

        protected CustomSearcher(string id)
        {
            this.exg = id;
        }

        public abstract int ImpactOf(string value, CancellationToken cancellationToken);

        /// <summary>
        /// Per <see href="https://en.wikipedia.org/wiki/Recipe">RE recipe syntax </see>:
        /// "F&#91;n] - the name of a function that was previously created via setPattern;
        /// the function accepts group n of the regex as its argument (0 means the matched string);
        /// otherwise it performs a null test on the function.
        /// The function should return the transformed sub-string.
        /// The transformed sub-string is normalized and returned if no further R or F operations are required.
        /// Alternatively, after the transformation, matching can continue on the beginning of the transformed string,
        /// or a custom regex pattern can be applied (all text after the first : are beginning of the regex).
        /// If the function throws an exception, the whole regex will fail to match.
        /// This is useful to deal with non-contiguous substrings."
        /// </summary>
        /// <param name="value"></param>
        /// <param name="match"></param>
        /// <returns>true if a function call follows the match</returns>
        protected internal virtual bool HasFunctionCallAfterwards(string value, Match match)
        {

            int afterMatchIndex = match.Index + match.Length;
            // Match(value, start) only finds a "(...)" somewhere after the match; it does not have
            // to be adjacent.
            if (afterMatchIndex < value.Length && FunctionPattern.Match(value, afterMatchIndex).Success)
            {
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            return Id;
        }

        public Match DoesPatternMatch(Regex pattern, string value, int index, string patternName)
        {
            try
            {
                return pattern.Match(value, index);
            }
            catch (RegexMatchTimeoutException)
            {
                // Implements https://en.wikipedia.org/wiki/Regular_expression_denial_of_service . 
                Logging.LogDebug(() => $"Pattern '{patternName}' took longer than {pattern.MatchTimeout.TotalMilliseconds}ms to execute." +
                    "and was cancelled to protect the client application. This may cause a false-negative.");
            }

            return null;
        }
    }
}
