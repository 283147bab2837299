/*
 * Sets up the local client's server, application and supplemental data, and runs periodic log
 * cleanup on the thread pool. The "agent.dotnet.container" setting selects the IIS container pair
 * of server info and supplemental data; otherwise the Azure App Service pair is used. After
 * StartLogMaintenance, a one-shot wait on the stop event runs cleanup after one second and then
 * re-registers itself every minute. Dispose signals and clears that event under the same lock, so
 * the chain stops.
 */
using System;
using System.Threading;

using DalteNo.CommonConfig;
using DalteNo.IO;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

using LanlaTra;

namespace NordaRel.LocalClient {
    public class LocalClientEnvironment : IDisposable {
        /// <summary>
        /// Sets 60,000 milliseconds between cleanup runs after the first one.
        /// </summary>
        private readonly int _directoryCheckInterval = (int) TimeSpan.FromMinutes(1).TotalMilliseconds;
        private RegisteredWaitHandle _waitHandle;
        private AutoResetEvent _stop = new AutoResetEvent(false);
        private readonly object _sync = new object();
        /// <summary>
        /// Number of log files passed to the cleanup as the count to keep.
        /// </summary>
        private int _numLogsToKeep =  5;
        private string _logDirectory;
        private IFile _fileSystem;

        public IRequestServerInfo ServerInfo { get; private set; }
        public IRequestApplicationInfo AppInfo { get; private set; }
        public ServerSupplementalData SupplementalData { get; private set; }

        public LocalClientEnvironment(Config config, AppInfo appInfo, IEnvironment environment, IRegistry registry) {
            if (config.GetBoolValue("agent.dotnet.container", null, null)) {
                ServerInfo = new IISContainerServerInfo(config, environment, registry, EventControllerCommon.ServerPath);
                // Create reads ServerInfo.ServerType, so the server info must be built first.
                SupplementalData = IISContainerServerSupplementalData.Create(ServerInfo, registry);
            }
            else {
                ServerInfo = new AzureAppServiceServerInfo(config, environment);
                SupplementalData = AzureServerSupplementalData.Create();
            }
            AppInfo = new LocalClientApplicationInfo(config, environment, appInfo);
        }
        
        /// <summary>
        /// Starts background monitoring task for rotating the log files.
        /// </summary>
        public void StartLogMaintenance(string logDirectory) {
            // A previous registration is dropped, so a second call starts a new schedule for the
            // new directory.
            if (_waitHandle != null) {
                _waitHandle.Unregister(null);
                _waitHandle = null;
            }
            _logDirectory = logDirectory;
            _fileSystem = new FileWrap();
            // executeOnlyOnce is true, so each registration fires once, and the callback schedules
            // the next one.
            _waitHandle = ThreadPool.RegisterWaitForSingleObject(
                _stop,
                DeleteOldLogEntries,
                null,
                1000,
                true
            );
        }

        private void DeleteOldLogEntries(object state, bool timeout) {
            // timeout is false when the stop event was signaled, so a signal ends the chain
            // without running cleanup.
            if (timeout) {
                LogMaintenanceUtil.DeleteOldLogs(_fileSystem, _logDirectory, _numLogsToKeep);
                lock (_sync) {
                    // Rescheduling happens under the lock and only while _stop exists, so nothing
                    // is registered after Dispose has cleared it.
                    if (_stop != null) {
                        _waitHandle = ThreadPool.RegisterWaitForSingleObject(
                            _stop,
                            DeleteOldLogEntries,
                            null,
                            _directoryCheckInterval,
                            true
                        );
                    }
                }
            }
        }
        
        #region Disposable Stuff

        private bool _disposed;
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (_disposed) {
                return;
            }
            if (disposing) {
                lock (_sync) {
                    if (_waitHandle != null) {
                        _waitHandle.Unregister(_stop);
                        _waitHandle = null;
                    }
                    if (_stop != null) {
                        _stop.Set();
                        _stop.Dispose();
                        _stop = null;
                    }
                }
            }
            _disposed = true;
        }

        #endregion
    }
}
