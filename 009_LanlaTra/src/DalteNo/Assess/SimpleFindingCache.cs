using System;
using System.Collections.Concurrent;
using DalteNo.Logs;

namespace DalteNo.Assess
{
     /// <summary>
     /// Simple implementation of IFindingCache.
     /// Remembers the hashes of findings that have already been seen.
     /// </summary>
     public class SimpleFindingCache : IFindingCache, IDisposable
     {
          // Hashes of findings already seen
          private readonly ConcurrentDictionary<long, bool> findingCache = new ConcurrentDictionary<long, bool>();

          /// <summary>
          /// Reports whether the hash was already seen and records it in the same step, so the
          /// first call for a hash returns false and every later call returns true.
          /// </summary>
          public bool IsFindingCached(long findingHash)
          {
               // TryAdd is atomic, so concurrent callers with one new hash see exactly one false.
               return !findingCache.TryAdd(findingHash, false);
          }

          public void StartCleanupTimer()
          {
          }

          public void Dispose()
          {
          }
     }
}
