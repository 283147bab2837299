using System.Threading;

using DalteNo.Configurations;
using DalteNo.Telemetry.Data.Counters;

namespace LanlaTra.Telemetry.Assess;

/// <summary>
/// Separates counter classes so they don't interfere w/ each other
/// </summary>
public static class EventLimitCounters
{
    /// <summary>
    /// Each metric has its own class, so resolving counters by type gives a separate instance per
    /// metric name.
    /// </summary>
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

    public class MaxSourceEventCount : IntMetricCounter
    {
        public override string Name => "Assess.EventLimits.MaxSourceEventCount";
    }

    public class MaxPropagationEventCount : IntMetricCounter
    {
        public override string Name => "Assess.EventLimits.MaxPropagationEventCount";
    }
}

/// <summary>
/// Keeps track of how many source events a request has
/// and notifies the EventLimiter if it has exceeded the limit
/// </summary>
public class EventLimitTracker : IEventLimitTracker
{
    private readonly int _sourceLimit;
    private readonly int _propagationLimit;
    // Counts how many requests are below the source limit
    private readonly EventLimitCounters.RequestBelowSourceLimitCount _belowSourceLimitCount;
    // Counts how many requests are above the source limit
    private readonly EventLimitCounters.RequestsExceededSourceLimitCount _exceededSourceLimitCountSourceCount;
    // Counts how many requests are below the propagation limit
    private readonly EventLimitCounters.RequestsBelowPropagationLimitCount _belowPropagationLimitCount;
    // Counts how many requests are above the propagation limit
    private readonly EventLimitCounters.RequestsExceededPropagationLimitCount _exceededPropagationLimitCount;
    // Keeps track of the highest amount of source events in one request
    private readonly EventLimitCounters.MaxSourceEventCount _maxSourceEventCount;
    // Keeps track of the highest amount of propagation events in one request
    private readonly EventLimitCounters.MaxPropagationEventCount _maxPropagationEventCount;

    // These are here so we can compare and don't call Set with every request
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
        // Both limits are read once, at construction. Later configuration changes do not affect
        // this tracker.
        _sourceLimit = config.GetIntValue("assess.max_context_source_events");
        _propagationLimit = config.GetIntValue("assess.max_propagation_events");
        _belowSourceLimitCount = belowSourceLimitCount;
        _exceededSourceLimitCountSourceCount = exceededSourceLimitCountSourceCount;
        _belowPropagationLimitCount = belowPropagationLimitCount;
        _exceededPropagationLimitCount = exceededPropagationLimitCount;
        _maxSourceEventCount = maxSourceEventCount;
        _maxPropagationEventCount = maxPropagationEventCount;
    }

    /// <seealso cref="IEventLimitTracker"/>
    public void Track(int sourceCount, int propagationCount)
    {
        // Reaching the limit counts as exceeded. With a limit of 50, a request with 50 source
        // events increments the exceeded counter and one with 49 increments the below counter.
        // Each call increments exactly one counter of each pair, so below plus exceeded equals the
        // number of tracked requests.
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

        // The current max starts at 0, so requests with zero events never call Set. Set runs only
        // when a request beats the cached max. For counts 3, 7, 5 it is called with 3 and 7 only.
        if (sourceCount > _currentSourceMax)
        {
            _maxSourceEventCount.Set(sourceCount);
            Interlocked.Exchange(ref _currentSourceMax, sourceCount);
        }

        // This uses the same rule as the source max, with its own cached value.
        if (propagationCount > _currentPropagationMax)

        {
            _maxPropagationEventCount.Set(propagationCount);
            Interlocked.Exchange(ref _currentPropagationMax, propagationCount);
        }
    }
}
