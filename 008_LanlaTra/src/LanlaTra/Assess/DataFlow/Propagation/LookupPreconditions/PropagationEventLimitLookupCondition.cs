/*
 * Decides, before a trace lookup, whether propagation should be cancelled because the assess
 * context has already counted more propagation events than the configured limit.
 */
using DalteNo.Configurations;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class PropagationEventLimitLookupCondition : IBeforeTraceLookupCondition
    {

        private readonly int _propagationEventLimit;
        private readonly IAssessContext _assessContext;

        public PropagationEventLimitLookupCondition(IConfiguration config, IAssessContext assessContext)
        {
            _assessContext = assessContext;
            _propagationEventLimit = config.GetIntValue("assess.max_propagation_events");
        }


        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            if (_propagationEventLimit == 0)    // 0 ignores this condition
                return false;

            // The comparison is strict: with a limit of 100, propagation goes on at a count of 100
            // and is cancelled at 101.
            return _assessContext.PropagationEventCount > _propagationEventLimit;
        }
    }
}
