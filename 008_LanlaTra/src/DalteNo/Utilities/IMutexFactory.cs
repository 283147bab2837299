/*
 * Declares an attempt to take a named global mutex, yielding a wrapper only when it succeeds.
 */
using System.Diagnostics.CodeAnalysis;
using DalteNo.Wrappers;

namespace DalteNo.Utilities;

public interface IMutexFactory
{
    bool TryAcquireGlobalMutex(
        string mutexName,
        [NotNullWhen(true)] out IMutexWrapper? acquiredMutex);
}
