/*
 * Decides whether a finding is a duplicate by hashing it and asking the finding cache whether that
 * hash is already held. The hash is also written onto the finding.
 */
using LanlaTra.Assess.Findings;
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
        /// <summary>
        /// The hash is assigned before the lookup, so the finding carries it whether or not it
        /// turns out to be a duplicate.
        /// </summary>
        public bool DetermineIsDuplicateAndSetHash(FindingSensors finding)
        {
            finding.Hash = _hashCalculator.Calculate(finding);
            return _findingCache.IsFindingCached(finding.Hash);
        }
        public void StartCleanupTimer() => _findingCache.StartCleanupTimer();
    }
}
