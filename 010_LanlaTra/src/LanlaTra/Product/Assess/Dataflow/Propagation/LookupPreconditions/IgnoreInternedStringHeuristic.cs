using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Prevents trace propagation for an interned string.
    /// </summary>
    public class IgnoreInternedStringHeuristic : IBeforeTraceLookupCondition
    {
        private readonly IStringInterningHeuristic _stringInterningHeuristic;
        
        /// <summary>
        /// Creates the condition with the given heuristic.
        /// </summary>
        public IgnoreInternedStringHeuristic(IStringInterningHeuristic stringInterningHeuristic)
        {
            _stringInterningHeuristic = stringInterningHeuristic;
        }
        
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataflowContext context, object target)
        {
            // Cancels when the return value is not a string, is empty, or matches the interning
            // heuristic, so only non-empty, non-interned string results propagate.
            return !(context.ReturnObject is string candidate) || candidate.Length == 0 || _stringInterningHeuristic.DoesStringMatchInternHeuristic(candidate);
        }
    }
}
