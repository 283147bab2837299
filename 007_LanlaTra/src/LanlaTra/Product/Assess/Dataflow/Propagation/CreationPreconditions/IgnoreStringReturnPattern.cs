/*
 * Cancels propagation when the text of the target's ToString matches the given regex, or when
 * there are no previous traces. The regex is compiled once per instance with explicit capture, so
 * unnamed groups capture nothing.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class IgnoreStringReturnPattern : IBeforeCreateTraceCondition
    {
        private readonly Regex _pattern;

        public IgnoreStringReturnPattern(string regexPattern)
        {
            _pattern = new Regex(regexPattern,RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        }

        public bool ShouldCancelPropagation(
            ref DataFlowContext context,
            object target,
            List<AssessTrace> previousTraces)
        {
            if (target != null &&
                _pattern.IsMatch(target.ToString()))
            {
                return true;
            }

            // A null target or one that does not match falls through to this check.
            return previousTraces.Count == 0;
        }

    }
}
