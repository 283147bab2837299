using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// A condition on trace lookups that will ignore string propagation events when the resulting stirng
    /// is likely to be interned and previously lookedup.
    /// </summary>
    public class IgnoreInternedStringHeuristic : IBeforeTraceLookupCondition
    {
        private readonly IStringInterningHeuristic _stringInterningHeuristic;

        /// <summary>
        /// Constructs the condition with a <see cref="IStringInterningHeuristic"/> to use during evaluation.
        /// </summary>
        /// <param name="stringInterningHeuristic">Heuristic to use on string resulting from a trace lookup.</param>
        public IgnoreInternedStringHeuristic(IStringInterningHeuristic stringInterningHeuristic)
        {
            _stringInterningHeuristic = stringInterningHeuristic;
        }

        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            var returnString = context.ReturnObject as string;
            // A null or empty return value is cancelled here, so the heuristic only ever receives
            // a non-empty string.
            if (returnString == null || string.IsNullOrEmpty(returnString))
            {
                return true;
            }
            // The decision for non-empty strings rests entirely on the heuristic.
            return _stringInterningHeuristic.DoesStringMatchInternHeuristic(returnString);
        }
    }
}
