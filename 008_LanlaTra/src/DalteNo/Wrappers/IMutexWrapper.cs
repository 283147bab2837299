/*
 * Disposable named mutex wrapper; callers give up ownership through ReleaseMutex.
 */
using System;

namespace DalteNo.Wrappers
{
    public interface IMutexWrapper : IDisposable
    {
        string Name { get; }

        void ReleaseMutex();
    }
}
