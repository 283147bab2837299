using System;
using System.Threading;
using DalteNo.CommonConfig;
using DalteNo.Azure;
using DalteNo.IO;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace EvraRel.Azure
{
    public class AzureEnvironment : IDisposable
    {
        /// <summary>
        /// One minute in milliseconds (60000), the form RegisterWaitForSingleObject takes for its
        /// timeout.
        /// </summary>
        private readonly int _directoryCheckInterval = (int) TimeSpan.FromMinutes(1).TotalMilliseconds;

        // Sets the number of old dotnet-assembly-sensor-*.log files to keep
        private int _numLogsToKeep = 5;

        // Object used to signal thread to cancel DeleteOldLogEntries function call
        private AutoResetEvent _stop = new AutoResetEvent(false);

        private RegisteredWaitHandle _waitHandle;
        private readonly object _sync = new object();
        private string _logDirectory;
        private IFile _fileSystem;
        private bool _disposed;

        /// <summary>
        /// Private so that instances are created only through Initialize, which publishes the
        /// shared Instance.
        /// </summary>
        private AzureEnvironment(Config config, AppInfo appInfo)
        {
            ServerInfo = new AzureServerInfo(config, new EnvironmentWrap());
            AppInfo = new AzureApplicationInfo(config, new EnvironmentWrap(), appInfo);
        }

        /// <summary>
        /// Server and app info to send to the TS
        /// </summary>
        public IRequestServerInfo ServerInfo { get; private set; }

        public IRequestApplicationInfo AppInfo { get; private set; }

        public static AzureEnvironment Instance { get; private set; }

        /// <summary>
        /// Must be initialized before StartLogMaintenance is called.
        /// </summary>
        public static void Initialize(Config config, AppInfo appInfo)
        {
            // A second call replaces Instance without disposing the earlier one, whose cleanup
            // chain keeps running.
            Instance = new AzureEnvironment(config, appInfo);
        }

        /// <summary>
        /// Start the log file maintenacne.
        /// </summary>
        /// <param name="logDirectory">Log file directory to check for log files.</param>
        public void StartLogMaintenance(string logDirectory)
        {
            // Calling this again drops the pending wait before a new one is registered, so only
            // one cleanup chain is scheduled at a time.
            if (_waitHandle != null)
            {
                _waitHandle.Unregister(null);
                _waitHandle = null;
            }

            _logDirectory = logDirectory;
            _fileSystem = new FileWrap();
            // The first cleanup runs one second after start; later runs are rescheduled from
            // DeleteOldLogEntries, so each run starts a full interval after the previous one
            // finished and runs never overlap.
            _waitHandle = ThreadPool.RegisterWaitForSingleObject(_stop, DeleteOldLogEntries, null, 1000, true);
        }

        /// <summary>
        /// Periodically checks Assembly sensor log directory and deletes older log files, to prevent filling up host disk space.
        ///
        /// Checks _directoryCheckInterval (1 min) after last DeleteOldLogs() completed
        /// Keeps _numLogsToKeep (5) newest log file
        /// </summary>
        /// <param name="state">Set to "null" since no data needs to be passed in to the function</param>
        /// <param name="timeout">Passed in from ThreadPool.RegisterWaitForSingleObject. Used as a safety check. </param>
        private void DeleteOldLogEntries(object state, bool timeout)
        {
            // skip on timeout=false since that happens when _stop is signaled
            if (timeout)
            {
                LogMaintenanceUtil.DeleteOldLogs(_fileSystem, _logDirectory, _numLogsToKeep);

                // Dispose sets _stop to null, so a run already in progress does not schedule
                // another wait once the object is disposed.
                lock (_sync)
                {
                    if (_stop != null)
                    {
                        // register DeleteOldLogEntries again to be fired after _directoryCheckInterval ms
                        _waitHandle = ThreadPool.RegisterWaitForSingleObject(_stop, DeleteOldLogEntries, null, _directoryCheckInterval, true);
                    }
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls return here, so the handle is never unregistered or disposed twice.
            if (_disposed)
                return;
            if (disposing)
            {
                // The pending wait is unregistered before _stop is set and disposed, so the signal
                // does not start a cleanup run against a disposed handle.
                lock (_sync)
                {
                    if (_waitHandle != null)
                    {
                        _waitHandle.Unregister(_stop);
                        _waitHandle = null;
                    }

                    if (_stop != null)
                    {
                        _stop.Set();
                        _stop.Dispose();
                        _stop = null;
                    }
                }
            }
            _disposed = true;
        }
    }
}
