/*
 * Wraps another stored-XSS SQL analyzer with a thread-safe LFU cache keyed on the input and type
 * pair, so repeated Walk calls reuse an earlier outcome. On a miss, the inner analyzer's Walk is
 * timed, counted, and its outcome stored. Hit and miss counters feed a rounded hit rate that
 * appears in trace messages.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

using DalteNo.Logs;
using DalteNo.Utilities.Caching;

using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss;

public class CachingStoredXssSqlAnalyzer : IStoredXssSqlAnalyzer
{
    private static readonly ILogger Logger = NLogManager.CreateLogger("CachingStoredXssSqlAnalyzer");

    /// <summary>
    /// Record equality compares Input and Type by value, so equal strings with the same Type share
    /// one entry, and a null input is also a usable key.
    /// </summary>
    private record CacheKey(string? Input, Type Type);

    private readonly IStoredXssSqlAnalyzer _analyzer;
    
    private readonly ThreadSafeCache<CacheKey, StoredXssSqlAnalysisOutcome> _cache
        = new(new LfuCache<CacheKey, StoredXssSqlAnalysisOutcome>(cacheSize: 1024, footprintCapacity: 2048));

    /// <summary>
    /// Updated with Interlocked since Walk may run on several threads at once.
    /// </summary>
    private int _cacheHits;
    private int _cacheMisses;

    public CachingStoredXssSqlAnalyzer(IStoredXssSqlAnalyzer analyzer)
    {
        _analyzer = analyzer;
    }

    public StoredXssSqlAnalysisOutcome Walk(string? input, Type type)
    {
        var key = new CacheKey(input, type);
        Stopwatch? stopwatch = null;

        if (_cache.TryGet(key, out var outcome))
        {
            Interlocked.Increment(ref _cacheHits);
            Logger.Trace(GenerateCacheHitMessage);
            return outcome;
        }
        else
        {
            stopwatch = Stopwatch.StartNew();
            outcome = _analyzer.Walk(input, type);
            stopwatch.Stop();

            Interlocked.Increment(ref _cacheMisses);
            _cache.TryAdd(key, outcome);
            
            Logger.Trace(GenerateCacheMissMessage);
            return outcome;
        }

        string GenerateCacheHitMessage() =>
            $"Input of length {input?.Length ?? -1} hit cache " +
            $"(Hit rate: {GetCacheHitRate()}, Outcome: {outcome.GetType().Name}).";

        string GenerateCacheMissMessage() =>
            $"Input of length {input?.Length ?? -1} missed cache after {stopwatch?.ElapsedMilliseconds}ms " +
            $"(Hit rate: {GetCacheHitRate()}, Outcome: {outcome.GetType().Name}).";
    }

    private decimal GetCacheHitRate()
    {
        var denominator = Convert.ToDecimal(_cacheMisses) + Convert.ToDecimal(_cacheHits);
        // For example, 3 hits and 1 miss give 3/4 = 0.75; before any call the rate is 0 rather
        // than a division by zero.
        return denominator <= 0 ? decimal.Zero : Math.Round(Convert.ToDecimal(_cacheHits) / denominator, 2);
    }
}
