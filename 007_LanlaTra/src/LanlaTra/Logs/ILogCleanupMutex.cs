namespace LanlaTra.Logs
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Lets only one process at a time tidy or archive logs. When it returns false, skip the work;
    /// when it returns true, dispose mutexReleaser to release the lock.
    /// </summary>
    public interface ILogCleanupMutex
    {
        /// <summary>
        /// Called before log file cleanup/deletion activity
        /// or archiving/compressing activity.
        ///
        /// Acquires a global mutex for all processes to wait on
        /// because we are doing file/IO activity.
        ///
        /// Usage:
        /// using(mutex.TryAcquire())
        /// {
        ///     // you got the global mutex!
        /// }
        /// </summary>
        bool TryAcquire([NotNullWhen(true)] out IDisposable? mutexReleaser);
    }
}
