/*
 * Writes security log messages to a size-rolled text file in the log directory when protect.enable
 * is on. Log filters each message by the configured level and queues it. FlushLogMessages, run by
 * a PeriodicActionRunner created with a 3,000 ms value, drains the queue into one StreamWriter and
 * switches to a new numbered file once the current one passes 100 MiB. Initialize must succeed
 * before Log queues anything, and Update retries it while logging is off. An error while opening
 * or rolling a file turns logging off instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Logs.Internal.Util;
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.Product.Protect.Loggers
{
    public class SecurityFileLogger : ISecurityFileLogger
    {
        /// <summary>
        /// The max log file size is 100 MiB (104,857,600 bytes)
        /// </summary>
        private const int MaxLogFileSize = 104857600;
        private static readonly int FlushTimeout = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;

        private ConcurrentQueue<SecurityLogItem> _queue;
        private PeriodicActionRunner _logFlushTimer;
        /// <summary>
        /// False until Initialize finishes. Log drops everything while it is false, which also
        /// keeps Log from touching _queue before that queue exists.
        /// </summary>
        private bool _loggingInitialized;

        private StreamWriter _logWriter;

        private string _initialFileName;
        private string _currentFileName;
        /// <summary>
        /// 0 means the unnumbered first file. Initialize doesn't reset it, so a later
        /// re-initialization keeps counting from the last rolled number.
        /// </summary>
        private int _currentFileIndex;
        /// <summary>
        /// Read from agent.logger.backups and raised to at least 1; in this class it sets only the
        /// digit width of rolled file numbers.
        /// </summary>
        private int _rolloverMax; // backup count
        /// <summary>
        /// Higher values are more verbose, as the Is...Enabled checks show, and Log keeps a message
        /// only if its level is not above this one.
        /// </summary>
        private TeamServerLogLevel LogLevel { get; set; }

        private readonly IConfiguration _config;
        private readonly string _logDirectory;
        private readonly IEventLogger _eventLogger;
        private readonly ILoggingUtil _loggingUtil;
        private readonly ILogFileNameFormatter _logFileNameFormatter;

        public SecurityFileLogger(
            IConfiguration config,
            ITelrarioDirectoryProvider directoryProvider,
            IEventLogger eventLogger,
            ILoggingUtil loggingUtil,
            ILogFileNameFormatter logFileNameFormatter)
        {
            _config = config;
            _logDirectory = directoryProvider.LogDirectory;
            _eventLogger = eventLogger;
            _loggingUtil = loggingUtil;
            _logFileNameFormatter = logFileNameFormatter;

            Initialize();
        }

        private void Initialize()
        {
            bool protectEnabled = _config.GetBoolValue("protect.enable");

            // With protect off, nothing is created and _loggingInitialized stays false, so Log
            // ignores every call.
            if (!protectEnabled)
            {
                return;
            }

            // release the timer and writer of an earlier start before creating new ones
            ReleaseTimerAndWriter();

            // init all vars
            _rolloverMax = _config.GetIntValue("agent.logger.backups");
            // Example: a configured 0 or -2 becomes 1.
            _rolloverMax = _rolloverMax < 1 ? 1 : _rolloverMax;

            _queue = new ConcurrentQueue<SecurityLogItem>();
            LogLevel = _config.GetLogLevelValue("agent.security_logger.level");

            // Build a name and initialize the file writer
            _initialFileName = Path.Combine(
                _logDirectory,
                _logFileNameFormatter.FormatLogFile(
                    LoggingType.Security,
                    _loggingUtil.GetAspNetName(),
                    DateTimeOffset.Now,
                    false));

            try
            {
                if (!Directory.Exists(_logDirectory))
                {
                    Directory.CreateDirectory(_logDirectory);
                }

                CreateLogFile();
            }
            catch (Exception e)
            {
                // Leaving the flag false means Log ignores calls and the next Update runs
                // Initialize again; no flush timer is created on this path.
                _eventLogger.LogEvent(LoggingLevel.Error, $"Error creating security log directory in {_currentFileName}. Error: \r\n{e}");
                _loggingInitialized = false;
                return;
            }

            // Set up the flush timer
            _logFlushTimer = new PeriodicActionRunner(FlushLogMessages, FlushTimeout, true);

            // Set only after the writer and timer exist, so Log never queues into a logger that
            // has nothing to flush it.
            _loggingInitialized = true;

            Logging.GlobalLogger.Info(() => "RASP security log initialized at " + _initialFileName + ".log");
        }

        private void CreateLogFile()
        {
            // if this is first file
            if (_currentFileIndex == 0)
            {
                // it should NOT have a rolling number attached
                _currentFileName = _initialFileName + ".log";
            }
            else
            {
                // else this is not the first file
                // it SHOULD have a rolling number attached
                var zeroPad = new string('0', Math.Max(0, _rolloverMax - _currentFileIndex.ToString().Length));
                // Rolled files are numbered from 1 and padded to _rolloverMax digits. For example,
                // with 3 backups and index 12 the name is "<name>_012.log". Once the index has
                // more digits than _rolloverMax, it gets no padding.
                _currentFileName = $"{_initialFileName}_{zeroPad}{_currentFileIndex}.log";
            }

            // UTF-8 without a byte-order mark; the writer opens in append mode, so reopening an
            // existing file name adds to its end.
            var encoding = new UTF8Encoding(false);
            _logWriter = new StreamWriter(_currentFileName, true, encoding, 4096);
        }

        public void Log(TeamServerLogLevel logLevel, string logMessage)
        {
            if (!_loggingInitialized || LogLevel < logLevel)
            {
                return;
            }

            _queue.Enqueue(new SecurityLogItem(logLevel, logMessage));
        }

        private void FlushLogMessages()
        {
            // The count serves only as an emptiness check: the loop below keeps dequeuing until
            // the queue is empty, so items added during the drain are written too.
            int count = _queue.Count;

            if (count <= 0 || _logWriter == null)
            {
                return;
            }

            while (_queue.TryDequeue(out SecurityLogItem message))
            {
                // Checked before each line. Position counts bytes already passed to the stream,
                // not text still buffered in the StreamWriter, so a file can end slightly above
                // 100 MiB.
                if (_logWriter.BaseStream.Position > MaxLogFileSize)
                {
                    try
                    {
                        if (_logWriter != null)
                        {
                            // dispose of old (filled) file
                            if (_logWriter.BaseStream.CanWrite)
                            {
                                _logWriter.Close();
                                _logWriter = null;
                            }
                        }

                        // increase file number
                        _currentFileIndex++;

                        // create file
                        CreateLogFile();
                    }
                    catch (Exception e)
                    {
                        // After a rolling failure, logging stays off until Update re-initializes.
                        // Items still in the queue are not written here.
                        _eventLogger.LogEvent(
                            LoggingLevel.Error,
                            $"Logging Exception while rolling security log files. Logging will be disabled.\r\n{e?.ToString()}");
                        _loggingInitialized = false;
                        LogLevel = TeamServerLogLevel.DISABLED;
                        return;
                    }
                }

                _logWriter.WriteLine(message.Message);
            }

            // One flush per drain pushes the buffered lines to the file.
            _logWriter.Flush();
        }

        public bool IsTraceEnabled()
        {
            return LogLevel >= TeamServerLogLevel.TRACE;
        }

        public bool IsDebugEnabled()
        {            
            return LogLevel >= TeamServerLogLevel.DEBUG;
        }

        public bool IsWarnEnabled()
        {
            return LogLevel >= TeamServerLogLevel.WARN;
        }

        public void Update()
        {
            // Runs Initialize only while logging is off, so settings such as the level are not
            // re-read once logging is running.
            if (!_loggingInitialized)
            {
                Initialize();
            }
        }

        #region IDisposable Support

        private bool _disposed; // To detect redundant calls

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Items still queued are not written; disposing the writer only flushes the text
                // it already holds.
                ReleaseTimerAndWriter();
            }

            _disposed = true;
        }

        private void ReleaseTimerAndWriter()
        {
            _logFlushTimer?.Dispose();
            _logFlushTimer = null;
            _logWriter?.Dispose();
            _logWriter = null;
        }

        #endregion IDisposable Support
    }
}
