/*
 * Declares six named integer metric counters for assess event limits. For both source and
 * propagation events, they record how many requests were at or above their limit, how many were
 * below it, and the largest count seen. Each counter is a separate subclass, so EventLimitTracker
 * can receive each one as its own typed constructor parameter.
 */
using DalteNo.Telemetry.Data.Counters;

namespace LanlaTra.Telemetry.Assess
{
    public static class EventLimitCounters
    {
        public class RequestsExceededSourceLimitCount : IntMetricCounter
        {
            public override string Name => "Assess.EventLimits.RequestsExceededSourceLimit";
        }
        
        public class RequestsExceededPropagationLimitCount : IntMetricCounter
        {
            public override string Name => "Assess.EventLimits.RequestsExceededPropagationLimit";
        }
        
        public class RequestBelowSourceLimitCount : IntMetricCounter
        {
            public override string Name => "Assess.EventLimits.RequestBelowSourceLimit";
        }

        public class RequestsBelowPropagationLimitCount : IntMetricCounter
        {
            public override string Name => "Assess.EventLimits.RequestsBelowPropagationLimit";
        }
        
        /// <summary>
        /// Holds a maximum rather than a tally, so EventLimitTracker sets it instead of
        /// incrementing it.
        /// </summary>
        public class MaxSourceEventCount : IntMetricCounter
        {
            public override string Name => "Assess.EventLimits.MaxSourceEventCount";
        }

        public class MaxPropagationEventCount : IntMetricCounter
        {
            public override string Name => "Assess.EventLimits.MaxPropagationEventCount";
        }
    }
}
