/*
 * Declares a lock attempt that yields a non-null disposable releaser on success.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace LanlaTra.Logs
{
    public interface ILogCleanupMutex
    {
        bool TryAcquire([NotNullWhen(true)] out IDisposable? mutexReleaser);
    }
}
