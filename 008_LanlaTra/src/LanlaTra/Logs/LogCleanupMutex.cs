/*
 * Guards log cleanup with a named global mutex tied to the log directory, so only one process at a
 * time runs cleanup for that directory. The name is built from a SHA-1 hash of the lower-cased log
 * directory path. TryAcquire hands back a disposable releaser on success and null on failure.
 * Disposing the releaser releases the mutex and then disposes it. A release failure is logged, and
 * a dispose failure is ignored.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DalteNo;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Logs;

public class LogCleanupMutex : ILogCleanupMutex
{
    #region Core Methods

    private static string GetGlobalMutexName(ITelrarioDirectoryProvider telrarioDirectoryProvider)
    {
        // Lower-casing first means paths differing only in letter case give the same hash and
        // therefore the same mutex name.
        var telrarioDirHash = HashUtil.CalculateSHA1Hash(telrarioDirectoryProvider.LogDirectory.ToLowerInvariant());
        // File deletion is a machine wide operation, so the global prefix is required
        return $"Global\\Telrario-Dotnet-LogCleanupMutex-{telrarioDirHash:X}";
    }

    #endregion

    #region Fields

    public string GlobalMutexName { get; init; }
    private readonly IMutexFactory _mutexFactory;
    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(LogCleanupMutex));

    #endregion

    #region Constructor

    public LogCleanupMutex(IMutexFactory mutexFactory, ITelrarioDirectoryProvider telrarioDirectoryProvider)
    {
        _mutexFactory = mutexFactory;
        // The name is fixed at construction; later changes to the provider's log directory do not
        // change it.
        GlobalMutexName = GetGlobalMutexName(telrarioDirectoryProvider);
    }

    #endregion

    #region ILogCleanupMutex Members

    public bool TryAcquire([NotNullWhen(true)] out IDisposable mutexReleaser)
    {
        Logger.Debug(() => "Attempting to acquire log cleanup mutex file at '" + GlobalMutexName + "'");

        // On failure the releaser is null and false is returned, matching the NotNullWhen(true)
        // contract.
        if (!_mutexFactory.TryAcquireGlobalMutex(GlobalMutexName, out var acquiredMutex))
        {
            Logger.Debug(() => "Global LogCleanup mutex '" + GlobalMutexName + "' was already in use.");
            mutexReleaser = null;
            return false;
        }

        Logger.Debug(() => "Acquired LogCleanup global mutex '" + GlobalMutexName + "'");
        mutexReleaser = new MutexReleaser(acquiredMutex);
        return true;
    }

    #endregion

    #region MutexReleaser Class

    private class MutexReleaser : IDisposable
    {
        private readonly IMutexWrapper _acquiredMutex;

        public MutexReleaser(IMutexWrapper acquiredMutex)
        {
            _acquiredMutex = acquiredMutex;
        }

        public void Dispose()
        {
            try
            {
                Logger.Debug(() => "Releasing the log cleanup mutex '" + _acquiredMutex.Name + "'");
                // Release comes before disposal so the mutex is handed back before its handle is
                // closed.
                _acquiredMutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An exception was thrown attempting to release the log cleanup mutex '" + _acquiredMutex.Name + "'");
            }
            finally
            {
                try
                {
                    // Runs in finally so the mutex is disposed even when releasing it threw.
                    _acquiredMutex.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    #endregion
}
