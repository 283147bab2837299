using DalteNo;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Utilities;

namespace LanlaTra.Assess.Findings
{
	/// <summary>
	/// This global instance is used to prevent duplicate vulnerability reporting
	/// </summary>
	public class FindingHashTable : IFindingCache
	{
		private readonly int _expirationMilliseconds;
		private readonly int _intervalMilliseconds;
		private readonly bool _disabled;
		private readonly PeriodicActionRunner _findingExpirationTimer;

		// stack hash code and its expiration date
		private readonly ConcurrentDictionary<long, DateTime> _findingHashes = new ConcurrentDictionary<long, DateTime>();

		public FindingHashTable(IConfiguration config)
		{
			_expirationMilliseconds = config.GetIntValue("assess.cache.vulnerability_cache_retain_ms");
			_intervalMilliseconds = config.GetIntValue("assess.cache.vulnerability_cache_purge_ms");
			// A retain time of zero or less turns the cache off. IsFindingCached then always
			// returns false and the purge timer is never started.
			_disabled = _expirationMilliseconds <= 0;
			_findingExpirationTimer = new PeriodicActionRunner(ExpireFindings, _intervalMilliseconds, false);
		}

		private void ExpireFindings()
		{
			// Expiry dates are set with DateTime.Now in IsFindingCached, so the comparison must
			// use the same clock.
			var now = DateTime.Now;
			// filter the items in the hashtable to only the items that expire before current time
			var findingHashesToExpire = new List<long>();
			foreach (var finding in _findingHashes)
			{
				var expirationDate = finding.Value;
				// An entry whose expiry equals the current time counts as expired.
				if (expirationDate.CompareTo(now) <= 0)
				{
					findingHashesToExpire.Add(finding.Key);
				}
			}
			// remove the expiring items, disregard result because it is 
			// impossible to be attempted by multiple threads
			foreach (var key in findingHashesToExpire)
			{
				_findingHashes.TryRemove(key, out DateTime _);
			}
		}

		/// <summary>
		/// Returns whether an equivalent finding exists and was cached and not expired
		/// Also updates the expiration date, so that if the finding repeats again it will still be cached
		/// </summary>
		public bool IsFindingCached(long findingHash)
		{
			if (_disabled)
			{
				return false;
			}

			// default is not cached, but is overwritten if the finding already existed
			var isCached = false;
			// The update delegate runs only when the hash is already present, so it is the only
			// place isCached becomes true. Every repeat moves the expiry forward. With a retain
			// time of 60000 ms, hits at 0 s and 50 s give an expiry of 110 s. A finding that
			// repeats more often than the retain time stays suppressed.
			_findingHashes.AddOrUpdate(
				findingHash,
				DateTime.Now.AddMilliseconds(_expirationMilliseconds),
				(key, oldValue) => {
					isCached = true;
					return DateTime.Now.AddMilliseconds(_expirationMilliseconds);
				}
			);
			return isCached;
		}

		/// <summary>
		/// Start the background timer cleanup which periodically expires concurrent finding hashes
		/// </summary>
		public void StartCleanupTimer()
		{
			if (!_disabled)
			{
				_findingExpirationTimer.Start();
			}
		}

		// the below implements the IDisposable pattern
		private bool _disposed;

		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			if (disposing)
			{
				_findingExpirationTimer?.Dispose();
			}

			_disposed = true;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
