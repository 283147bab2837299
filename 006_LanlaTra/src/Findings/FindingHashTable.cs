/*
 * Caches finding hashes for a limited time so that a repeated finding can be recognised.
 * IsFindingCached stores each hash with an expiry of now plus the retain setting, and reports
 * whether the hash was already present. A periodic runner calls ExpireFindings at the purge
 * interval to drop entries whose expiry has passed. A retain value of zero or less disables the
 * table: Start leaves the runner idle and IsFindingCached answers false without storing anything.
 */
using System;
using System.Collections.Generic;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Utilities;
using DalteNo.Utilities;

namespace LanlaTra.Findings
{
	public class FindingHashTable : IFindingCache, IDisposable
	{
		private IConcurrentDictionary<long, DateTime> _findingHashes;
		private int _expirationMilliseconds;
		private int _intervalMilliseconds;
		private readonly PeriodicActionRunner _findingExpirationTimer;
		private bool _disposed;
		private bool _disabled;

		public FindingHashTable(IConcurrentDictionary<long, DateTime> findingHashes, Config config)
		{
			// the length of time during which a finding will be determined to be "cached":
			int expirationMilliseconds = config.GetIntValue("assess.cache.vulnerability_cache_retain_ms", null, null);
			// the length of time between cache expiration cycles:
			int intervalMilliseconds = config.GetIntValue("assess.cache.vulnerability_cache_purge_ms", null, null);

			_findingHashes = findingHashes;
			_disabled = (expirationMilliseconds <= 0); // this is also catching -1 which is no longer a valid value
			_expirationMilliseconds = expirationMilliseconds;
			_intervalMilliseconds = intervalMilliseconds;

			// The runner is created here but only started by Start, and Start skips it when the
			// table is disabled.
			_findingExpirationTimer = new PeriodicActionRunner(ExpireFindings, _intervalMilliseconds, false);

			Logging.LogVerbose("FindingHashTable created.");
		}

		public void Start()
		{
			if (!_disabled)
			{
				_findingExpirationTimer.Start();
			}
		}

		/// <summary>
		/// Keys are collected in one pass and removed in a second, so the dictionary is not changed
		/// while it is being enumerated. An expiry equal to now already counts as expired.
		/// </summary>
		private void ExpireFindings()
		{
			DateTime now = DateTime.Now;
			var keysToDelete = new List<long>();
			foreach (KeyValuePair<long, DateTime> entry in _findingHashes)
			{
				if (entry.Value.CompareTo(now) <= 0)
				{
					keysToDelete.Add(entry.Key);
				}
			}

			foreach (long key in keysToDelete)
			{
				DateTime unused;
				_findingHashes.TryRemove(key, out unused);
			}
		}

		/// <summary>
		/// AddOrUpdate inserts a new hash with a fresh expiry. For a known hash, the update
		/// delegate sets isCached and pushes the expiry forward, so the window slides. With a 60000
		/// ms retain, a hash seen at 0 s returns false; seen again at 30 s it returns true and now
		/// expires at 90 s. The old expiry is not compared, so an entry that is past its expiry but
		/// not yet purged still counts as cached.
		/// </summary>
		public bool IsFindingCached(long findingHash)
		{
			if (_disabled)
			{
				return false;
			}

			bool isCached = false;
			Func<long, DateTime, DateTime> updateExpirationFunc = (long key, DateTime oldValue) =>
			{
				isCached = true;
				return DateTime.Now.AddMilliseconds(_expirationMilliseconds);
			};

			_findingHashes.AddOrUpdate(findingHash, DateTime.Now.AddMilliseconds(_expirationMilliseconds), updateExpirationFunc);
			return isCached;
		}

		/// <summary>
		/// _disposed makes repeated calls no-ops. The managed runner is disposed only on the
		/// explicit Dispose path.
		/// </summary>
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
