/*
 * Cancels propagation unless at least one of the rule's source values resolves to a non-empty
 * string.
 */
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    public class IgnoreEmptyStringSourceCondition : IBeforeTraceLookupCondition
    {
        private readonly DataPointer[] _sources;

        public IgnoreEmptyStringSourceCondition(DataPointer[] sources)
        {
            _sources = sources;
        }

        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataflowContext context, object target)
        {
            for (var i = 0; i < _sources.Length; i++)
            {
                // Non-string sources read as null and count as empty; for sources "" and "abc",
                // reaching "abc" returns false.
                if (!string.IsNullOrEmpty(context.GetSpecifiedObject(_sources[i]) as string))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
