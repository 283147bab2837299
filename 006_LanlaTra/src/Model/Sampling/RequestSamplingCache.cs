/*
 * Stores sampling entries keyed by request hash in a ConcurrentDictionary and prunes stale ones
 * from a background job. Cleanup does nothing while fewer than CleanupThreshold entries exist. At
 * or above that, each call's elapsed milliseconds are added to a counter. Once the counter passes
 * five minutes, every entry created more than five minutes ago is removed and the counter resets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.BackgroundJobs;

namespace LanlaTra.Model.Sampling
{
    public class RequestSamplingCache : IRequestSamplingCache
    {
        private readonly ConcurrentDictionary<uint, RequestSampleEntry> _cache = new ConcurrentDictionary<uint, RequestSampleEntry>();

        private readonly IDateTime _dateTimeProvider;
        /// <summary>
        /// Grows only while the cache holds at least CleanupThreshold entries, so time spent below
        /// it never counts toward the next sweep.
        /// </summary>
        private int _elapsedSinceLastCleanup;

        private readonly TimeSpan _cleanupInterval = TimeSpan.FromMinutes(5);

        private const int CleanupThreshold = 30000;

        public RequestSamplingCache(IDateTime dateTimeProvider)
        {
            _dateTimeProvider = dateTimeProvider;
        }

        public RequestSampleEntry GetOrAdd(uint key, Func<uint, RequestSampleEntry> valueFactory)
        {
            return _cache.GetOrAdd(key, valueFactory);
        }

        public RequestSampleEntry AddOrUpdate(uint key, RequestSampleEntry addValue, Func<uint, RequestSampleEntry, RequestSampleEntry> updateValueFactory)
        {
            return _cache.AddOrUpdate(key, addValue, updateValueFactory);
        }

        public bool TryGetValue(uint key, out RequestSampleEntry value)
        {
            return _cache.TryGetValue(key, out value);
        }

        private void Cleanup(int elapsedMs)
        {
            if (_cache.Count < CleanupThreshold)
            {
                return;
            }

            DateTime now = _dateTimeProvider.Now;
            // Example with 30000 or more entries and 60000 ms per call: the counter reaches 300000
            // on the fifth call, which is not above the interval, so the sweep runs on the seventh
            // call.
            if (_elapsedSinceLastCleanup > _cleanupInterval.TotalMilliseconds)
            {
                // Keys are copied first so other threads can add or remove entries during the
                // sweep; each key is looked up again because it may already be gone.
                List<uint> keyList = _cache.Keys.ToList();

                RequestSampleEntry entry;

                int numRemoved = 0;

                foreach (uint key in keyList)
                {
                    if (_cache.TryGetValue(key, out entry) && now - entry.Created > _cleanupInterval)
                    {
                        if (_cache.TryRemove(key, out entry))
                        {
                            ++numRemoved;
                        }
                    }
                }

                Logging.LogDebug(() => $"Sampling cache cleanup completed - {numRemoved} items removed.");
                _elapsedSinceLastCleanup = 0;
            }
            else
            {
                _elapsedSinceLastCleanup += elapsedMs;
            }
        }

        public void CleanupMap(int elapsedMs) => Cleanup(elapsedMs);

        public ISensorBackgroundJob GetCleanupMapJob() => new SimpleSensorBackgroundJob(SensorBackgroundJobType.CleanupSampling, CleanupMap);
    }
}
