/*
 * Wraps another semantic SQL analyzer with a thread-safe LFU cache keyed by input text and
 * database type, so that repeated inputs are not analyzed again. Walk looks up the cache first; on
 * a hit it counts the hit and returns the stored outcome, and on a miss it asks the inner
 * analyzer, stores the result and counts a miss. GetCacheHitRate is computed from those two
 * counters.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic;

using Common.Telemetry.Data.Counters.Implementations;
using Common.Utilities.Caching;
using Models;

public class CachingSemanticSqlAnalyzer : ISemanticSqlAnalyzer
{
	private const string Null = "<null>";
	private static readonly NLog.ILogger Logger = Common.Logs.NLogManager.CreateLogger("CachingSemanticSqlAnalyzer");
	private readonly ISemanticSqlAnalyzer _analyzer;
	private readonly SemanticSqlInjectionCache.Hits _cacheHits;
	private readonly SemanticSqlInjectionCache.Misses _cacheMisses;

	private readonly ThreadSafeCache<CacheKey, SemanticSqlAnalysisOutcome> _cache =
		new(new LfuCache<CacheKey, SemanticSqlAnalysisOutcome>(
			128,
			256
		));

	public CachingSemanticSqlAnalyzer(ISemanticSqlAnalyzer analyzer, SemanticSqlInjectionCache.Hits cacheHits, SemanticSqlInjectionCache.Misses cacheMisses)
	{
		_analyzer = analyzer;
		_cacheHits = cacheHits;
		_cacheMisses = cacheMisses;
	}

	public SemanticSqlAnalysisOutcome Walk(string input, DatabaseType type)
	{
		// A null input is mapped to the placeholder so the record key never holds null, while the
		// inner analyzer still receives the original null.
		var cacheKey = new CacheKey(input ?? Null, type);
		if (_cache.TryGet(cacheKey, out var outcome))
		{
			_cacheHits.Increment();

			// The message is built in a lambda, so NLog only formats it, and only then computes
			// the hit rate, when trace logging is enabled.
			Logger.Trace(() => $"Input of length {input?.Length ?? -1} hit cache " +
							   $"(Hit rate: {Math.Round(GetCacheHitRate(), 2)}).");

			return outcome;
		}

		outcome = _analyzer.Walk(input, type);

		_cache.TryAdd(cacheKey, outcome);
		_cacheMisses.Increment();

		Logger.Trace(() => $"Input of length {input?.Length ?? -1} missed cache " +
						   $"(Hit rate: {Math.Round(GetCacheHitRate(), 2)}).");

		return outcome;
	}

	public decimal GetCacheHitRate()
	{
		// Blocks on the asynchronous counter reads so the rate can be returned synchronously.
		var outcome = _cacheHits.GetCurrentValue().GetAwaiter().GetResult();
		var hits = outcome.Value;

		outcome = _cacheMisses.GetCurrentValue().GetAwaiter().GetResult();
		var misses = outcome.Value;

		var total = hits + misses;

		// Returns zero before any lookups to avoid dividing by zero; for example, 3 hits and 1
		// miss give 3 / 4 = 0.75.
		return total == decimal.Zero ? decimal.Zero : hits / total;
	}

	private record CacheKey(string Input, DatabaseType Type);
}
