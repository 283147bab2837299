/*
 * Wraps another semantic SQL analyzer and remembers each Walk outcome, keyed by input text and
 * database type, in a thread-safe LFU cache. A feature flag, read at construction and re-read
 * whenever configuration reports that key changed, turns caching on or off at runtime. While the
 * flag is off, every call goes straight to the inner analyzer and the hit and miss counters are
 * left alone. Dispose detaches the config-change handler registered in the constructor.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Telemetry.Data.Counters.Implementations.SemanticSqlInjectionCache;
using DalteNo.Utilities.Caching;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic;

/// <summary>
/// Decorator for Semantic SQLi analyzer where analysis outcomes are cached to improve performance,
/// since semantic analysis is a comparatively expensive operation to perform.
/// </summary>
public class CachingSemanticSqlAnalyzer : ISemanticSqlAnalyzer
{
    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(CachingSemanticSqlAnalyzer));
    private const string Null = "<null>";
    private readonly ISemanticSqlAnalyzer _analyzer;
    private readonly IConfiguration _configuration;
    private readonly Hits _cacheHits;
    private readonly Misses _cacheMisses;
    /// <summary>
    /// Updated from the ConfigChanged handler, so toggling the flag takes effect on the next Walk
    /// without rebuilding the analyzer.
    /// </summary>
    private bool _cacheEnabled;

    /// <summary>
    /// The cache is created with size 128 and maxCount 256, and both limits are passed as they
    /// stand.
    /// </summary>
    private readonly ThreadSafeCache<CacheKey, SemanticSqlAnalysisOutcome> _cache = new(
        new LfuCache<CacheKey, SemanticSqlAnalysisOutcome>(size: 128, maxCount: 256));

    public CachingSemanticSqlAnalyzer(
        ISemanticSqlAnalyzer analyzer,
        IConfiguration configuration,
        Hits cacheHits,
        Misses cacheMisses)
    {
        _analyzer = analyzer;
        _configuration = configuration;
        _cacheHits = cacheHits;
        _cacheMisses = cacheMisses;
        _cacheEnabled = _configuration.GetBoolValue("agent.dotnet.feature_flags.enable_semantic_sqli_cache");
        _configuration.ConfigChanged += OnConfigChanged;
    }

    private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
    {
        // Other configuration changes are ignored, so the flag is re-read only when this key is
        // among the changed values.
        if (e.ChangedContainsAny("agent.dotnet.feature_flags.enable_semantic_sqli_cache"))
        {
            _cacheEnabled = _configuration.GetBoolValue("agent.dotnet.feature_flags.enable_semantic_sqli_cache");
        }
    }

    public SemanticSqlAnalysisOutcome Walk(string input, DatabaseType type)
    {
        if (!_cacheEnabled)
        {
            return _analyzer.Walk(input, type);
        }

        // A record key cannot hold a useful null, so a null input is stored under the "<null>"
        // text. The same input under two database types gives two separate entries.
        CacheKey key = new(input ?? Null, type);

        if (_cache.TryGet(key, out var value))
        {
            _ = _cacheHits.Increment();
            // The message, and with it the blocking hit-rate lookup, sits inside a lambda, so that
            // work runs only when the logger builds the message.
            Logger.Trace(() => $"Input of length {input?.Length ?? -1} hit cache " +
                               $"(Hit rate: {Math.Round(GetCacheHitRate(), 2)}).");
            return value;
        }

        value = _analyzer.Walk(input, type);
        // On a miss the outcome is computed and returned whether or not TryAdd stores it.
        _cache.TryAdd(key, value);
        _ = _cacheMisses.Increment();
        Logger.Trace(() => $"Input of length {input?.Length ?? -1} missed cache " +
                           $"(Hit rate: {Math.Round(GetCacheHitRate(), 2)}).");
        return value;
    }

    public decimal GetCacheHitRate()
    {
        decimal hits = _cacheHits.GetCurrentValue().GetAwaiter().GetResult().Value;
        decimal misses = _cacheMisses.GetCurrentValue().GetAwaiter().GetResult().Value;
        var total = hits + misses;

        // Hit rate is hits divided by all lookups, and it is 0 before any lookup so it never
        // divides by zero. For example, 3 hits and 1 miss give 3 / 4 = 0.75. Both counter reads
        // block on their async results.
        return total == 0 ? 0.0m : hits / total;
    }

    public void Dispose()
    {
        _configuration.ConfigChanged -= OnConfigChanged;
    }

    /// <summary>
    /// As a positional record it compares by value on Input and Type, which is what makes equal
    /// strings hit the same entry.
    /// </summary>
    private record CacheKey(string Input, DatabaseType Type);
}
