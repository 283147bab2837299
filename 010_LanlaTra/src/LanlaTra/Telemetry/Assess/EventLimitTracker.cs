/*
 * Classifies each request's source and propagation event counts against limits read from
 * configuration, increments one of two counters for each kind, and records the highest counts
 * seen. Limits are read once in the constructor. The current maxima live in instance fields shared
 * by every Track call.
 */
using System.Threading;
using DalteNo.Configurations;


namespace LanlaTra.Telemetry.Assess
{
    public class EventLimitTracker : IEventLimitTracker
    {
        private readonly int _sourceLimit;
        private readonly int _propagationLimit;
        private readonly EventLimitCounters.RequestBelowSourceLimitCount _belowSourceLimitCount;
        private readonly EventLimitCounters.RequestsExceededSourceLimitCount _exceededSourceLimitCountSourceCount;
        private readonly EventLimitCounters.RequestsBelowPropagationLimitCount _belowPropagationLimitCount;
        private readonly EventLimitCounters.RequestsExceededPropagationLimitCount _exceededPropagationLimitCount;
        private readonly EventLimitCounters.MaxSourceEventCount _maxSourceEventCount;
        private readonly EventLimitCounters.MaxPropagationEventCount _maxPropagationEventCount;

        /// <summary>
        /// These start at zero, so a maximum is recorded only once a count above zero arrives.
        /// </summary>
        private int _currentSourceMax;
        private int _currentPropagationMax;
        
        public EventLimitTracker(IConfiguration config, 
            EventLimitCounters.RequestBelowSourceLimitCount belowSourceLimitCount,
            EventLimitCounters.RequestsExceededSourceLimitCount exceededSourceLimitCountSourceCount,
            EventLimitCounters.RequestsBelowPropagationLimitCount belowPropagationLimitCount,
            EventLimitCounters.RequestsExceededPropagationLimitCount exceededPropagationLimitCount,
            EventLimitCounters.MaxSourceEventCount maxSourceEventCount, 
            EventLimitCounters.MaxPropagationEventCount maxPropagationEventCount)
        {
            
            // The limits are stored in readonly fields, so configuration changes after
            // construction do not alter the limits used by Track.
            _sourceLimit = config.GetIntValue("assess.max_context_source_events");
            _propagationLimit = config.GetIntValue("assess.max_propagation_events");
            _belowSourceLimitCount = belowSourceLimitCount;
            _exceededSourceLimitCountSourceCount = exceededSourceLimitCountSourceCount;
            _belowPropagationLimitCount = belowPropagationLimitCount;
            _exceededPropagationLimitCount = exceededPropagationLimitCount;
            _maxSourceEventCount = maxSourceEventCount;
            _maxPropagationEventCount = maxPropagationEventCount;
        }
        
        /// <summary>
        /// How many events compared to some default.
        /// </summary>
        /// <param name="sourceCount"></param>
        /// <param name="propagationCount"></param>
        public void Track(int sourceCount, int propagationCount)
        {
            // The comparison is inclusive: with a limit of 50, a count of 50 is counted as
            // exceeded and 49 as below. Each call increments exactly one counter of each pair.
            if (sourceCount >= _sourceLimit)
            {
                _exceededSourceLimitCountSourceCount.Increment();
            }
            else
            {
                _belowSourceLimitCount.Increment();
            }

            if (propagationCount >= _propagationLimit)
            {
                _exceededPropagationLimitCount.Increment();
            }
            else
            {
                _belowPropagationLimitCount.Increment();
            }

            // The comparison uses the stored field rather than the metric, so the metric receives
            // only new highs. For example, calls with counts 10, 7 and 12 set it to 10, skip the
            // 7, then set it to 12.
            if (sourceCount > _currentSourceMax)
            {
                _maxSourceEventCount.Set(sourceCount);
                Interlocked.Exchange(ref _currentSourceMax, sourceCount);
            }

            // This follows the same rule as sources but is tracked independently, so the two
            // maxima may come from different requests.
            if (propagationCount > _currentPropagationMax)
            {
                _maxPropagationEventCount.Set(propagationCount);
                Interlocked.Exchange(ref _currentPropagationMax, propagationCount);
            }
        }
    }
}
