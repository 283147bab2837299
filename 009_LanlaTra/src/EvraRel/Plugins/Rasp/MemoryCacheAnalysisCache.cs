/*
 * Caches rule evaluation results for input values in a named in-process MemoryCache, keyed by the
 * value joined with the rule id. SaveResult stores an evaluation and GetCachedResultFor later
 * returns it, or null once it is absent or expired.
 */
using LanlaTra.Plugins.Rasp;
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Caching;
using LanlaTra.Product.Protect;

namespace EvraRel.Plugins.Rasp {
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class MemoryCacheAnalysisCache : IAnalysisCache {
        private MemoryCache _cache;
        private CacheItemPolicy _cacheItemPolicy;

        public MemoryCacheAnalysisCache() {
            // Sliding expiration means each read or write of an entry restarts its five-minute
            // lifetime, so only unused results drop out.
            _cacheItemPolicy = new CacheItemPolicy {
                SlidingExpiration = TimeSpan.FromMinutes(5)
            };

            // Caps the cache at 10 MB and checks memory use against the limits once a minute.
            var config = new NameValueCollection {
                { "cacheMemoryLimitMegabytes", "10" },
                { "physicalMemoryLimitPercentage ", "0" },
                { "pollingInterval", "00:01:00" }
            };

            _cache = new MemoryCache("raspAnalysisCache", config);
        }

        public InputEvaluation GetCachedResultFor(string value, string ruleId) {
            if (value == null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (ruleId == null) {
                throw new ArgumentNullException(nameof(ruleId));
            }

            var fullKey = value + ruleId;

            // The as cast yields null both for a missing key and for an entry that is not an
            // InputEvaluation.
            return _cache.Get(fullKey) as InputEvaluation;
        }

        public void SaveResult(string value, string ruleId, InputEvaluation eval) {
            if (value == null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (ruleId == null) {
                throw new ArgumentNullException(nameof(ruleId));
            }

            if (eval == null) {
                throw new ArgumentNullException(nameof(eval));
            }

            var fullKey = value + ruleId;

            // Set replaces any existing entry under the same key.
            _cache.Set(fullKey, eval, _cacheItemPolicy);
        }
    }
}
