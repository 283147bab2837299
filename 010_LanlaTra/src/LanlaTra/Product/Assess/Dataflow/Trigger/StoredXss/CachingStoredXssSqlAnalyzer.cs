/*
 * Memoizes another stored-XSS SQL analyzer by caching its outcome for each pair of input string
 * and type in a thread-safe LFU cache. Walk builds a key and returns the cached outcome when one
 * is found. On a miss it times the inner analyzer, stores the result and logs how long the call
 * took. Shared hit and miss counters feed the hit rate shown in each trace message.
 */
using System;
using System.Diagnostics;
using System.Threading;
using DalteNo.Logs;
using DalteNo.Utilities.Caching;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public class CachingStoredXssSqlAnalyzer : IStoredXssSqlAnalyzer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(CachingStoredXssSqlAnalyzer));

        private readonly IStoredXssSqlAnalyzer _analyzer;

        private readonly ThreadSafeCache<CacheKey, StoredXssSqlAnalysisOutcome> _cache =
            new(new LfuCache<CacheKey, StoredXssSqlAnalysisOutcome>(1024, 2048));

        private int _cacheHits;

        private int _cacheMisses;

        public CachingStoredXssSqlAnalyzer(IStoredXssSqlAnalyzer analyzer)
        {
            _analyzer = analyzer;
        }

        public StoredXssSqlAnalysisOutcome Walk(string input, Type type)
        {
            var key = new CacheKey(input, type);

            // Input and Type together form the key, so the same string analysed for two different
            // types is cached as two entries.
            if (_cache.TryGet(key, out var outcome))
            {
                _ = Interlocked.Increment(ref _cacheHits);
                Logger.Trace(() => $"Input of length {input?.Length ?? -1} hit cache (Hit rate: {GetCacheHitRate()}, Outcome: {outcome!.GetType().Name}).");

                return outcome!;
            }

            var stopwatch = Stopwatch.StartNew();

            outcome = _analyzer.Walk(input, type);
            // The TryAdd result is ignored, so two threads that miss on the same key at once each
            // run the inner analyzer and each return their own outcome.
            _ = _cache.TryAdd(key, outcome);

            _ = Interlocked.Increment(ref _cacheMisses);
            stopwatch.Stop();

            Logger.Trace(() => $"Input of length {input?.Length ?? -1} missed cache after {stopwatch.ElapsedMilliseconds}ms " +
                               $"(Hit rate: {GetCacheHitRate()}, Outcome: {outcome!.GetType().Name}).");

            return outcome!;
        }

        private decimal GetCacheHitRate()
        {
            var denominator = (decimal)_cacheMisses + _cacheHits;

            // With 3 hits and 1 miss the rate is 3/4 = 0.75, and 1 hit with 2 misses rounds to
            // 0.33; before any call the denominator is zero and 0 is returned instead of dividing.
            return denominator > decimal.Zero ? Math.Round(_cacheHits / denominator, 2) : decimal.Zero;
        }

        /// <summary>
        /// Being a record, the key compares by value, so equal input strings with the same Type
        /// find the same entry.
        /// </summary>
        private record CacheKey(string Input, Type Type);
    }
}
