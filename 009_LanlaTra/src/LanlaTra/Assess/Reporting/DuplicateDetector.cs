namespace LanlaTra.Assess.Reporting
{
    using DalteNo.Assess;
    using LanlaTra.Model.Trace;

    /// <summary>
    /// Runs simple duplicate checking for a set of findings
    /// This does some basic elimination of repeated findings based on the hash of the finding
    /// </summary>
    public class DuplicateDetector
    {
        private readonly IFindingCache _findingCache;
        private readonly HashCalculator _hashCalculator;

        public DuplicateDetector(IFindingCache findingCache, HashCalculator hashCalculator)
        {
            this._findingCache = findingCache;
            this._hashCalculator = hashCalculator;
        }

        public bool DetermineIsDuplicateAndSetHash(FindingSensors finding)
        {
            // The hash is set on the finding before the cache check, so it stays set even when the
            // finding turns out to be a duplicate.
            finding.Hash = this._hashCalculator.Calculate(finding);
            // True means this hash is already in the finding cache.
            return this._findingCache.IsFindingCached(finding.Hash);
        }

        public void StartCleanupTimer()
        {
            this._findingCache.StartCleanupTimer();
        }
    }
}
