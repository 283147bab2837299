/*
 * Cancels propagation when the target's string form matches a regex, and also cancels it when
 * there are no previous traces.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class IgnoreStringReturnPattern : IBeforeCreateTraceCondition
    {
        private readonly Regex _pattern;

        public IgnoreStringReturnPattern(string regexPattern)
        {
            // ExplicitCapture means unnamed groups capture nothing, since only the match result is
            // used.
            _pattern = new Regex(regexPattern, RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            if (target != null && _pattern.IsMatch(target.ToString()))
            {
                return true;
            }
            // A target that does not match still cancels propagation when previousTraces is empty,
            // and a null target is judged by this line alone.
            return previousTraces.Count == 0;
        }
    }
}
