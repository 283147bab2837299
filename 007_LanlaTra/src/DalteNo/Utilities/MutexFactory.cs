using DalteNo.Logs;
using DalteNo.Wrappers;
using NLog;
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Handles the creation of global mutexes across our products
    /// </summary>
    public class MutexFactory : IMutexFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("MutexFactory");

        /// <inheritdoc />
        public bool TryAcquireGlobalMutex(string mutexName, out IMutexWrapper acquiredMutex)
        {
            Mutex mutex;
            bool isNewMutex;
            try
            {
                // Setup our security and access to the mutex for global usage
                var globalWorldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                // Granting Everyone full control lets processes under other accounts open the same
                // named mutex instead of failing with access denied.
                var accessRule = new MutexAccessRule(globalWorldSid, MutexRights.FullControl, AccessControlType.Allow);
                var securitySettings = new MutexSecurity();
                securitySettings.AddAccessRule(accessRule);
                // The mutex is created unowned; ownership is taken only by the WaitOne below.
                mutex = MutexAcl.Create(false, mutexName, out isNewMutex, securitySettings);
            }
            catch (Exception ex)
            {
                // log out that we can't get our mutex, and set our outputs
                Logger.Warn(ex, $"Error creating global mutex - {mutexName}");
                acquiredMutex = null;
                isNewMutex = false;

                // Return false since we can't create the mutex
                return false;
            }

            try
            {
                // Waits just 1 ms, so a lock held elsewhere returns false almost at once instead
                // of blocking the caller.
                var gotLock = mutex.WaitOne(1);
                if (!gotLock)
                {
                    Logger.Debug($"Global mutex is already in use - '{mutexName}'");
                    // Each failure path disposes the handle so a failed attempt never keeps the
                    // named mutex alive.
                    mutex.Dispose();
                    acquiredMutex = null;
                    isNewMutex = false;

                    // Return false since we already have this lock
                    return false;
                }
            }
            catch (AbandonedMutexException abandonedEx)
            {
                // WaitOne grants ownership of an abandoned mutex, so it is released here before
                // the attempt is reported as not acquired.
                Logger.Warn($"Error acquiring global mutex '{mutexName}' - {abandonedEx.Message}. This mutex is still in held by another process, but won't be released until that process exits.");
                mutex.ReleaseMutex();
                mutex.Dispose();
                acquiredMutex = null;
                isNewMutex = false;

                // Return false since we already have this lock
                return false;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Error acquiring global mutex - {mutexName}");
                mutex.Dispose();
                acquiredMutex = null;
                isNewMutex = false;

                return false;
            }

            // The wrapper takes over the held mutex; it must be released through it, from the same
            // thread that acquired it.
            acquiredMutex = new MutexWrapper(mutexName, mutex);
            return true;
        }
    }
}
