/*
 * Creation precondition that cancels trace creation when the target's ToString text matches a
 * regular expression. It also cancels when there are no previous traces to build from. The enum
 * names the span and memory types whose ToString output the factory builds patterns for.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    public enum IgnoreStringReturnPatternType
    {
        SpanToString,
        ReadOnlySpanToString,
        MemoryToString,
        ReadOnlyMemoryToString
    }

    public class IgnoreStringReturnPattern : IBeforeCreateTraceCondition
    {
        private readonly Regex _pattern;

        public IgnoreStringReturnPattern(string regexPattern)
        {
            // ExplicitCapture skips unnamed group captures and Compiled builds the matcher once
            // per instance.
            _pattern = new Regex(regexPattern, RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            if (target != null && _pattern.IsMatch(target.ToString()))
            {
                return true;
            }

            // Example: a non-matching target with one previous trace returns false, so creation
            // proceeds; a null target is never matched.
            return previousTraces.Count == 0;
        }
    }
}
