using System.Collections.Generic;
using System.Text.RegularExpressions;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    /// Cancels creation of a propagation event when the string result matches a configured pattern
    /// or when there is no previous trace to propagate from
    /// </summary>
    public class IgnoreStringReturnPattern : IBeforeCreateTraceCondition
    {
        private readonly Regex _pattern;

        /// <summary>
        /// Creates the Regex for the specified pattern
        /// </summary>
        /// <param name="regexPattern">The regular expression to match the string result against</param>
        public IgnoreStringReturnPattern(string regexPattern)
        {
            // Compiled trades slower construction for faster matching, since the pattern is tested
            // on every candidate result; ExplicitCapture stops unnamed groups from capturing. An
            // invalid pattern throws here, at construction.
            _pattern = new Regex(regexPattern, RegexOptions.Compiled | RegexOptions.ExplicitCapture);
        }

        /// <summary>
        /// Determine if the string result matches the configured return pattern
        /// </summary>
        /// <param name="context">The data flow context</param>
        /// <param name="target">The target of the trace creation</param>
        /// <param name="previousTraces">The previous traces pertaining to the creation</param>
        /// <returns>True if the target matches the pattern or there are no previous traces, false otherwise</returns>
        public bool ShouldCancelPropagation(
            ref DataFlowContext context,
            object target,
            List<AssessTrace> previousTraces)
        {
            // A null target skips the pattern test, so only the trace count decides; any match
            // anywhere in the string cancels, unless the pattern is anchored.
            if (target != null && _pattern.IsMatch(target.ToString()))
            {
                return true;
            }

            // Assumes previousTraces is never null, since a null list would throw here.
            return previousTraces.Count == 0;
        }
    }
}
