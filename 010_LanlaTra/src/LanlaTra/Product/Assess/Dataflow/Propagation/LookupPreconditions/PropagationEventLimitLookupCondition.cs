using DalteNo.Configurations;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Prevents further propagation if the event count for the current request exceeds a configured threshold value.
    /// A threshold of zero disables the limit.
    /// </summary>
    public class PropagationEventLimitLookupCondition : IBeforeTraceLookupCondition
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly int _propagationEventLimit;
        public PropagationEventLimitLookupCondition(IConfiguration config, IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
            _propagationEventLimit = config.GetIntValue("assess.max_propagation_events");
        }

        /// <summary>
        /// Returns <code>true</code> when the propagation event count of the current request exceeds the limit.
        /// </summary>
        public bool ShouldCancelPropagation(ref DataflowContext context, object target)
        {
            // Zero disables the limit; a negative value is treated like any other limit, so every
            // counted request exceeds it.
            if (_propagationEventLimit == 0)
            {
                return false;
            }

            // With no assess context the lifted comparison is false, so propagation is not
            // cancelled. The comparison is strict: a count equal to the limit still propagates.
            return _threadDataContainer.ThreadData.AssessContext?.PropagationEventCount > _propagationEventLimit;
        }
    }
}
