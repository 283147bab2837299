using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    /// <summary>
    /// This condition will tell us to NOT propagate if the string returned from the function is an interned string.
    /// </summary>
    public class IgnoreInternedStrings : IBeforeCreateTraceCondition
    {
        /// <summary>
        /// Decides which returned strings count as interned; the class applies it only to string
        /// targets.
        /// </summary>
        private readonly IStringInterningHeuristic _stringInterningHeuristic;

        public IgnoreInternedStrings(IStringInterningHeuristic stringInterningHeuristic)
        {
            _stringInterningHeuristic = stringInterningHeuristic;
        }

        public bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Non-string or null targets never cancel.
            return target is string targetString && _stringInterningHeuristic.DoesStringMatchInternHeuristic(targetString);
        }
    }
}
