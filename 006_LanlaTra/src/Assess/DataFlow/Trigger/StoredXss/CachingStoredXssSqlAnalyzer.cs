/*
 * Memoizes a wrapped stored-XSS SQL analyzer's outcomes, keyed on the input text and type
 * together. Walk checks a thread-safe LFU cache first; on a miss it times the inner analyzer,
 * stores the outcome and counts the miss. Interlocked counters feed a rounded hit rate into trace
 * logs.
 */
using DalteNo.Logs;
using DalteNo.Utilities.Caching;
using NLog;
using System;
using System.Diagnostics;
using System.Threading;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// Cacheing implementation of <see cref="IStoredXssSqlAnalyzer"/>
    /// </summary>
    public class CachingStoredXssSqlAnalyzer : IStoredXssSqlAnalyzer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("CachingStoredXssSqlAnalyzer");

        private readonly IStoredXssSqlAnalyzer _analyzer;
        private readonly ThreadSafeCache<CacheKey, StoredXssSqlAnalysisOutcome> _cache = new ThreadSafeCache<CacheKey, StoredXssSqlAnalysisOutcome>(new LfuCache<CacheKey, StoredXssSqlAnalysisOutcome>());
        private int _cacheHits;
        private int _cacheMisses;

        /// <summary>
        /// Initializes a new <see cref="CachingStoredXssSqlAnalyzer"/> instance
        /// </summary>
        public CachingStoredXssSqlAnalyzer(IStoredXssSqlAnalyzer analyzer)
        {
            _analyzer = analyzer;
        }
        
        /// <inheritdoc />
        public StoredXssSqlAnalysisOutcome Walk(string input, Type type)
        {
            CacheKey cacheKey = new CacheKey(input, type);

            if (_cache.TryGet(cacheKey, out StoredXssSqlAnalysisOutcome outcome))
            {
                Interlocked.Increment(ref _cacheHits);
                // Null input logs a length of -1.
                Logger.Trace(() => $"Input of length {input?.Length ?? -1} hit cache " +
                                   $"(Hit rate: {GetCacheHitRate()}, Outcome: {outcome.GetType().Name}).");
                return outcome;
            }
            
            Stopwatch stopwatch = Stopwatch.StartNew();
            outcome = _analyzer.Walk(input, type);
            stopwatch.Stop();
            
            // The outcome just computed is returned whether or not this add succeeds.
            _cache.TryAdd(cacheKey, outcome);
            Interlocked.Increment(ref _cacheMisses);

            Logger.Trace(() => $"Input of length {input?.Length ?? -1} missed cache after {stopwatch.ElapsedMilliseconds}ms " +
                $"(Hit rate: {GetCacheHitRate()}, Outcome: {outcome.GetType().Name}).");
            
            return outcome;
        }

        private decimal GetCacheHitRate()
        {
            // Decimal arithmetic keeps the division fractional: 2 hits and 1 miss give 0.666…,
            // rounded to 0.67.
            decimal totalRequests = _cacheMisses + _cacheHits;

            // With no requests counted yet, this returns 0 and avoids dividing by zero.
            if (totalRequests <= 0)
            {
                return 0;
            }
            
            return Math.Round(_cacheHits / totalRequests, 2);
        }

        /// <summary>
        /// Record value equality makes equal input and type pairs share one cache entry.
        /// </summary>
        private record CacheKey(string Input, Type Type);
    }
}
