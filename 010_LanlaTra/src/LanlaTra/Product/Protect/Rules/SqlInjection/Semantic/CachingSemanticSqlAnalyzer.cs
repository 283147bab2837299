/*
 * Wraps another semantic SQL analyzer with a shared LFU cache keyed by input text and database
 * type, so repeated inputs skip the inner Walk. On a miss the inner analyzer runs, its outcome is
 * stored and the miss counter rises; on a hit the stored outcome is returned and the hit counter
 * rises. The hit rate is derived from those two counters.
 */
using System;
using DalteNo.Telemetry.Data.Counters.Implementations;
using DalteNo.Utilities.Caching;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;
using DalteNo.Telemetry.Metrics.Counters.Implementations;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic;

public class CachingSemanticSqlAnalyzer : ISemanticSqlAnalyzer {

	private const string Null = "<null>";

	private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(CachingSemanticSqlAnalyzer));

	private readonly ISemanticSqlAnalyzer _analyzer;
	/// <summary>
	/// The LFU store sits inside ThreadSafeCache because Walk can be called from many threads at
	/// once.
	/// </summary>
	private readonly ThreadSafeCache<CacheKey, SemanticSqlAnalysisOutcome> _cache = new(new LfuCache<CacheKey, SemanticSqlAnalysisOutcome>(128, 256));
	private readonly SemanticSqlInjectionCache.Hits _cacheHits;
	private readonly SemanticSqlInjectionCache.Misses _cacheMisses;

	public CachingSemanticSqlAnalyzer(ISemanticSqlAnalyzer analyzer, SemanticSqlInjectionCache.Hits cacheHits, SemanticSqlInjectionCache.Misses cacheMisses) {
		_analyzer = analyzer;
		_cacheHits = cacheHits;
		_cacheMisses = cacheMisses;
	}

	public SemanticSqlAnalysisOutcome Walk(string input, DatabaseType type) {
		// A null input is keyed as the marker string, while the inner analyzer still receives the
		// original null.
		var key = new CacheKey(input ?? Null, type);
		if (_cache.TryGet(key, out var cachedOutcome)) {
			_cacheHits.Increment();
			Logger.Trace(() => $"Input of length {input?.Length ?? -1} hit cache " +
				$"(Hit rate: {Math.Round(GetCacheHitRate(), 2)}).");
			return cachedOutcome;
		}

		var outcome = _analyzer.Walk(input, type);

		_cache.TryAdd(key, outcome);
		_cacheMisses.Increment();
		Logger.Trace(() => $"Input of length {input?.Length ?? -1} missed cache " +
			$"(Hit rate: {Math.Round(GetCacheHitRate(), 2)}).");

		return outcome;
	}

	public decimal GetCacheHitRate() {
		var hits = _cacheHits.GetCurrentValue().GetAwaiter().GetResult().Value;
		var misses = _cacheMisses.GetCurrentValue().GetAwaiter().GetResult().Value;
		var total = hits + misses;
		// For 3 hits and 1 miss this returns 3 / 4 = 0.75; with no calls yet the total is zero and
		// 0 is returned instead of dividing.
		return total != decimal.Zero ? hits / total : decimal.Zero;
	}

	/// <summary>
	/// Record value equality means equal input strings with the same database type share one cache
	/// entry.
	/// </summary>
	private record CacheKey(string Input, DatabaseType Type);

}
