using System;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// A condition that will ignore propagation events where all source objects are empty strings.
    /// </summary>
    public class IgnoreEmptyStringSourceCondition : IBeforeTraceLookupCondition
    {
        private readonly DataPointer[] _sources;

        /// <summary>
        /// Constructs the condition with the specified source data pointers
        /// </summary>
        /// <param name="sources">The source data pointers to check for empty values.</param>
        public IgnoreEmptyStringSourceCondition(DataPointer[] sources)
        {
            _sources = sources;
        }

        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Cancels only when every source is null, empty or not a string; a single non-empty
            // string source lets the event proceed.
            for (int i = 0; i < _sources.Length; i++)
            {
                if (!String.IsNullOrEmpty(context.GetSpecifiedObject(_sources[i]) as string))
                {
                    return false;
                }
            }
            // With zero sources this is also reached, so the event is cancelled.
            return true;
        }
    }
}
