using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.BackgroundJobs;
using System;
using System.Collections.Concurrent;
using System.Linq;
using NLog;

namespace LanlaTra.Model.Sampling
{
    public class RequestSamplingCache : IRequestSamplingCache
    {
        // From profilers: https://www.jetbrains.com/help/profiler/Managed_Code_Performance_Analysis.html#non-default-gc_config
        // Since these are reference types, and even more importantly because a significant percentage of requests
        // are expected to be "unique" (prior to sampling), the cache may grow to the threshold below which 
        // an uncontrolled way before any background cleanup job could be triggered.
        // To address this, we're keeping track of how long it's been since we last checked the cache in 
        // terms of how much time was spent in requests, so that size checks happen more often during
        // "hotter" load times and less often during "cooler" load times.
        private readonly ConcurrentDictionary<uint, RequestSampleEntry> requestHashMap = new ConcurrentDictionary<uint, RequestSampleEntry>();
        private readonly IDateTime dateTimeProvider;
        private readonly TimeSpan itemMaxAge = TimeSpan.FromMinutes(5);
        private int elapsedSinceSizeCheckMs = 0;
        private const int DefaultMapSize = 30000;

        public RequestSamplingCache(IDateTime dateTimeProvider)
        {
            this.dateTimeProvider = dateTimeProvider;
        }

        public RequestSampleEntry GetOrAdd(uint key, Func<uint, RequestSampleEntry> valueFactory)
        {
            return requestHashMap.GetOrAdd(key, valueFactory);
        }

        public RequestSampleEntry AddOrUpdate(uint key, RequestSampleEntry addValue, Func<uint, RequestSampleEntry, RequestSampleEntry> updateValueFactory)
        {
            return requestHashMap.AddOrUpdate(key, addValue, updateValueFactory);
        }

        public bool TryGetValue(uint key, out RequestSampleEntry value)
        {
            return requestHashMap.TryGetValue(key, out value);
        }

        /// <summary>
        /// Cleans up stale entries in the cache
        /// </summary>
        /// <remarks> Designed to be called by the Background Job Thread. Time spent must not exceed 30 ms on at least a 95% level confidence</remarks>
        private void CleanupMapInternal(int elapsedMs)
        {
            // Below 30000 entries nothing is swept and elapsed time is not accumulated, so the
            // sweep interval only counts time spent at or above that size.
            if (requestHashMap.Count < DefaultMapSize)
            {
                return;
            }

            var now = dateTimeProvider.Now;
            // A sweep happens only after more than five minutes of accumulated elapsed time has
            // been reported while the map was large.
            if (elapsedSinceSizeCheckMs > itemMaxAge.TotalMilliseconds)
            {
                // The keys are snapshotted first so entries can be removed while iterating.
                var keys = requestHashMap.Keys.ToList();
                var count = 0;
                foreach (var key in keys)
                {
                    // An entry may be removed or reset by another thread between the lookup and
                    // TryRemove; a failed remove is simply not counted.
                    if (requestHashMap.TryGetValue(key, out var value) && now - value.Created > itemMaxAge)
                    {
                        if (requestHashMap.TryRemove(key, out value))
                        {
                            count++;
                        }
                    }
                }

                Logging.LogDebug(() => $"Sampling cache cleanup completed - {count} items removed.");
                // The counter restarts only after a sweep; otherwise this call's elapsed time is
                // added on.
                elapsedSinceSizeCheckMs = 0;
                return;
            }

            elapsedSinceSizeCheckMs += elapsedMs;
        }

        public void CleanupMap(int elapsedMs) => CleanupMapInternal(elapsedMs);
        public ISensorBackgroundJob GetCleanupMapJob() => new SimpleSensorBackgroundJob(SensorBackgroundJobType.CleanupSampling, CleanupMap);
    }
}
