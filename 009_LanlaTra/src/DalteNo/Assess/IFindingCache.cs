/*
 * Disposable cache checked by finding hash, with a separately started cleanup timer.
 */
using System;

namespace DalteNo.Assess
{
    public interface IFindingCache : IDisposable
    {
        bool IsFindingCached(long findingHash);

        void StartCleanupTimer();
    }
}
