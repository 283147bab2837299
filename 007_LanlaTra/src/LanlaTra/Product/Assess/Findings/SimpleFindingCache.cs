/*
 * Remembers finding hashes in a concurrent dictionary: the first check of a hash records it and
 * returns false, and later checks return true.
 */
using DalteNo;
using System.Collections.Concurrent;

namespace LanlaTra.Product.Assess.Findings
{
    public class SimpleFindingCache : IFindingCache
    {
        private readonly ConcurrentDictionary<long, bool> _hashes = new ConcurrentDictionary<long, bool>();

        public bool IsFindingCached(long findingHash)
        {
            return !_hashes.TryAdd(findingHash, false);
        }

        public void StartCleanupTimer()
        {
        }

        public void Dispose()
        {
        }
    }
}
