/*
 * Cancels propagation when the target is a string that the injected interning heuristic flags. A
 * target that is not a string, including null, never cancels.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class IgnoreInternedStrings : IBeforeCreateTraceCondition
    {
        /// <summary>
        /// The factory shares one instance of this check across all XmlReader name rules.
        /// </summary>
        private readonly IStringInterningHeuristic _stringInterningHeuristic;

        public IgnoreInternedStrings(IStringInterningHeuristic stringInterningHeuristic)
        {
            _stringInterningHeuristic = stringInterningHeuristic;
        }

        public bool ShouldCancelPropagation(
            ref DataFlowContext context,
            object target,
            List<AssessTrace> previousTraces)
        {
            return target is string s && _stringInterningHeuristic.DoesStringMatchInternHeuristic(s);
        }
    }
}
