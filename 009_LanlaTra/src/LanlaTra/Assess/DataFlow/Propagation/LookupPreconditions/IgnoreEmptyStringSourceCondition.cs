using LanlaTra.Sensors.DataFlow;
using DalteNo.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Will ignore any sources that are empty strings.
    /// </summary>
    public class IgnoreEmptyStringSourceCondition : IBeforeTraceLookupCondition
    {
        /// <summary>
        /// Kept as given; if it is empty, the loop never runs and every propagation is cancelled.
        /// </summary>
        private readonly DataPointer[] sources;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sources">the sources</param>
        public IgnoreEmptyStringSourceCondition(DataPointer[] sources)
        {
            this.sources = sources;
        }

        /// <summary>
        /// Test whether we should proceed with a propagation tracing.
        /// </summary>
        /// <param name="context">the data flow context</param>
        /// <param name="target">the target</param>
        /// <returns>
        /// Whether to hide a propagation because every Source[x] is null, not a string or an empty string.
        /// False as soon as any source is a non-empty string.
        /// </returns>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            for (var i = 0; i < this.sources.Length; i++)
            {
                // Non-string values become null here and so count the same as empty strings.
                var value = context.GetSpecifiedObject(this.sources[i]) as string;
                if (string.IsNullOrEmpty(value) == false)
                {
                    // found at least one non-empty string, stop processing
                    return false;
                }
            }

            // all strings are empty
            return true;
        }
    }
}
