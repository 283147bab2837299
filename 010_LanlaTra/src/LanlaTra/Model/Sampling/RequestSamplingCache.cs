/*
 * Holds sampling entries in a concurrent dictionary keyed by request hash and prunes old ones on
 * demand. The get and add methods pass straight through to the dictionary. CleanupStaleEntries,
 * called from outside, removes aged entries once the cache has grown large.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Wrappers;
using NLog;

namespace LanlaTra.Model.Sampling
{
    public class RequestSamplingCache : IRequestSamplingCache
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RequestSamplingCache));

        private readonly IClockWrap _clockWrap;
        private readonly ConcurrentDictionary<uint, RequestSampleEntry> _cache = new ConcurrentDictionary<uint, RequestSampleEntry>();
        private readonly TimeSpan _cleanupInterval = TimeSpan.FromMinutes(5.0);
        private const int CleanupThreshold = 30000;

        public RequestSamplingCache(IClockWrap clockWrap)
        {
            _clockWrap = clockWrap;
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

        public void CleanupStaleEntries()
        {
            // Below 30000 entries nothing is pruned, so a small cache keeps even long-idle
            // entries.
            if(_cache.Count < CleanupThreshold)
            {
                return;
            }

            var now = _clockWrap.Now();

            // Keys are copied first so removals do not disturb the enumeration.
            var cacheKeys = new List<uint>(_cache.Keys);

            int numRemoved = 0;
            foreach (uint cacheKey in cacheKeys)
            {
                // Check if entry still exists just in case
                if(_cache.TryGetValue(cacheKey, out var entry))
                {
                    // An entry more than five minutes past its Created time is removed even if it
                    // is still being counted; the next request of that shape then starts a fresh
                    // count.
                    if (now - entry.Created > _cleanupInterval)
                    {
                        // TryRemove fails without harm if another thread removed the key first,
                        // and only successful removals are counted.
                        if (_cache.TryRemove(cacheKey, out entry))
                        {
                            numRemoved++;
                        }
                    }
                }
            }

            Logger.Debug(() => $"Sampling cache cleanup completed - {numRemoved} items removed.");
        }
    }
}
