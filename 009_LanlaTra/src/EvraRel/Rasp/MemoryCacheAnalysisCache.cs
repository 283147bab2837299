/*
 * Caches InputEvaluation results per input value and rule in a named in-memory cache, so a
 * repeated check can skip re-analysis. SaveResult stores a result and GetCachedResultFor reads it
 * back; both derive the same key from the value and the rule id.
 */
using LanlaTra.Plugins.Rasp;
using System;
using System.Collections.Specialized;
using System.Runtime.Caching;
using LanlaTra.Product.Protect;

namespace EvraRel.Rasp
{
    public class MemoryCacheAnalysisCache : IAnalysisCache
    {
        readonly MemoryCache _cache;
        readonly CacheItemPolicy _cacheItemPolicy;

        public MemoryCacheAnalysisCache()
        {
            // Each entry is evicted five minutes after it was last read or written, so frequently
            // checked inputs stay cached.
            _cacheItemPolicy = new CacheItemPolicy
            {
                SlidingExpiration = TimeSpan.FromMinutes(5),
            };
            // Limits the cache to 10 megabytes and checks memory use once a minute.
            var cacheConfig = new NameValueCollection{
                { "cacheMemoryLimitMegabytes", "10" },
                { "physicalMemoryLimitPercentage ", "0" },
                { "pollingInterval", "00:01:00" }
            };

            _cache = new MemoryCache("raspAnalysisCache", cacheConfig);
        }

        public InputEvaluation GetCachedResultFor(string value, string ruleId)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (ruleId == null)
            {
                throw new ArgumentNullException(nameof(ruleId));
            }
            // Appends the rule id directly to the value, e.g. value "abc" with rule "R1" gives key
            // "abcR1".
            var key = $"{value}{ruleId}";
            // Returns null on a miss, including after the entry has expired or been trimmed.
            return _cache.Get(key) as InputEvaluation;
        }

        public void SaveResult(string value, string ruleId, InputEvaluation eval)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (ruleId == null)
            {
                throw new ArgumentNullException(nameof(ruleId));
            }
            if (eval == null)
            {
                throw new ArgumentNullException(nameof(eval));
            }
            var key = $"{value}{ruleId}";

            // Set replaces any earlier result for the same key and restarts its sliding
            // expiration.
            _cache.Set(key, eval, _cacheItemPolicy);
        }
    }
}
