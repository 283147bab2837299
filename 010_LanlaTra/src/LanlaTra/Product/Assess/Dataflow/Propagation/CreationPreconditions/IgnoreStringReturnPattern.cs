/*
 * Cancels propagation when the target's ToString text matches the given regex, or when there are
 * no previous traces; a null target is decided by the second rule alone.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using System.Text.RegularExpressions;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    public class IgnoreStringReturnPattern : IBeforeCreateTraceCondition
    { 
        private readonly Regex _pattern;

        public IgnoreStringReturnPattern(string regexPattern)
        {
            // ExplicitCapture keeps unnamed groups from capturing, since only IsMatch is used.
            _pattern = new Regex(regexPattern, RegexOptions.Compiled|RegexOptions.ExplicitCapture);
        }

        public bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces)
        {
            if (target != null && _pattern.IsMatch(target.ToString()))
                return true;

            return previousTraces.Count == 0;
        }
    }
}
