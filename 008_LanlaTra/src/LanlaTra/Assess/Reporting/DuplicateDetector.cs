/*
 * Flags a finding as a duplicate by hashing it and looking that hash up in an injected finding
 * cache, whose cleanup timer it can also start.
 */
using System.Collections.Concurrent;
using LanlaTra.Assess.Findings;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.Reporting
{
	public class DuplicateDetector
	{
		private readonly IFindingCache _findingCache;
		private readonly HashCalculator _hashCalculator;

		public DuplicateDetector(IFindingCache findingCache, HashCalculator hashCalculator)
		{			
			_findingCache = findingCache;
			_hashCalculator = hashCalculator;
		}

		public bool DetermineIsDuplicateAndSetHash(FindingSensors finding)
		{
			// The hash stays on the finding whatever the lookup returns.
			finding.Hash = _hashCalculator.Calculate(finding);
			return _findingCache.IsFindingCached(finding.Hash);
		}

		public void StartCleanupTimer()
		{
			_findingCache.StartCleanupTimer();
		}
	}
}
