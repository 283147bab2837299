using DalteNo.Configurations;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// A condition to be evaluated before a trace lookup occurs. If this condition evalutes to true,
    /// the trace lookup will not happen.
    /// </summary>
    public class PropagationEventLimitLookupCondition: IBeforeTraceLookupCondition
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly int _propagationEventLimit;
        
        public PropagationEventLimitLookupCondition(IConfiguration config, IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
            _propagationEventLimit = config.GetIntValue("assess.max_propagation_events");
        }

        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // A limit of 0 turns the check off.
            if (_propagationEventLimit == 0)
            {
                return false;
            }
            var assessContext = _threadDataContainer.ThreadData.AssessContext;
            // A missing assess context gives a null count; comparing null with an int is false, so
            // the event is not cancelled.
            var propagationEventCount = assessContext?.PropagationEventCount;
            // Strictly greater: with a limit of 100, a count of 100 still proceeds and 101 is
            // cancelled.
            return propagationEventCount > _propagationEventLimit;
        }
    }
}
