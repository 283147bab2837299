using System.Collections.Concurrent;

namespace LanlaTra.Assess.Findings
{
	/// <summary>
	/// Accumulative dictionary without time expiration
	/// </summary>
	public class SimpleFindingCache : IFindingCache
	{
		private readonly ConcurrentDictionary<long, bool> _hashes = new ConcurrentDictionary<long, bool>();

		// returns true if the finding exists, otherwise adds it and returns false
		public bool IsFindingCached(long findingHash)
		{
			// TryAdd fails only for a hash already present. The first call returns false and every
			// later call returns true, because entries are never removed.
			return !_hashes.TryAdd(findingHash, false);
		}

		public void StartCleanupTimer()
		{
		}

		public void Dispose()
		{
			// nothing to dispose
		}
	}
}
