/*
 * Caches the current, minimum and maximum readings of a fixed set of counters under keys such as
 * "name.Current". Refresh polls each counter in turn and stores only successful readings.
 * GetCounters returns a snapshot copy of the cache. A single semaphore keeps refreshes and reads
 * from overlapping. The first finished refresh releases readers that were waiting for data.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Metrics;
using DalteNo.Telemetry.Metrics.Counters;

namespace DalteNo.Telemetry.Data.Counters
{
    public class MetricCounterCollection : IMetricCounterCollection
    {
        private readonly IReadOnlyCollection<IMetricCounter> _metricCounters;
        private readonly Dictionary<string, decimal> _cachedResults = new Dictionary<string, decimal>();
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);
        private readonly TaskCompletionSource<bool> _countersReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public MetricCounterCollection(IEnumerable<IMetricCounter> metricCounters)
        {
            // The counters are copied here, so later changes to the caller's sequence are not
            // seen.
            _metricCounters = new List<IMetricCounter>(metricCounters);
        }

        public async Task Refresh(CancellationToken cancellationToken = default)
        {
            await _refreshLock.WaitAsync(cancellationToken);

            try
            {
                foreach (var counter in _metricCounters)
                {
                    var result = await counter.GetCurrentValue(cancellationToken);
                    if (result.IsSuccess)
                        _cachedResults[$"{counter.Name}.Current"] = result.Value;

                    result = await counter.GetMinimumValue(cancellationToken);
                    if (result.IsSuccess)
                        _cachedResults[$"{counter.Name}.Minimum"] = result.Value;

                    result = await counter.GetMaximumValue(cancellationToken);
                    if (result.IsSuccess)
                        _cachedResults[$"{counter.Name}.Maximum"] = result.Value;
                }

                // This is signalled once, after the first full pass, even if every reading failed.
                if (!_countersReady.Task.IsCompleted)
                    _countersReady.TrySetResult(true);
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        public async Task<IReadOnlyDictionary<string, decimal>> GetCounters(CancellationToken cancellationToken = default)
        {
            if (!_countersReady.Task.IsCompleted)
            {
                // A delay of -1 never ends on its own. This therefore waits until the first
                // refresh completes or the token is cancelled.
                await Task.WhenAny(_countersReady.Task, Task.Delay(-1, cancellationToken).ContinueWith(task => false, cancellationToken));
            }

            await _refreshLock.WaitAsync(cancellationToken);

            try
            {
                // A copy is returned so later refresh writes never reach the caller's dictionary.
                return new Dictionary<string, decimal>(_cachedResults);
            }
            finally
            {
                _refreshLock.Release();
            }
        }
    }
}
