/*
 * Writes security log messages to a rolling text file in the agent's log directory, but only when
 * protect is enabled. The constructor runs Initialize, which reads the backup count and log level,
 * creates the directory and the first file, and starts a periodic runner that calls
 * FlushLogMessages. Callers only enqueue through Log. The runner drains the shared queue into the
 * StreamWriter and moves to a new numbered file once the current one passes 100 MB. A failure
 * while creating or rolling the file turns logging off.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Logs.Internal.Util;
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.Sensors.Loggers.Protect
{
    public class SecurityFileLogger : ISecurityFileLogger
    {
        private const int MaxLogFileSize = 100 * 1024 * 1024;  // 100 MB in bytes
        /// <summary>
        /// Interval handed to the flush runner: 3 seconds, which is 3000 ms.
        /// </summary>
        private static readonly int _flushTimeout = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;
        /// <summary>
        /// Shared by callers of Log, which enqueue, and the flush runner, which dequeues. It is
        /// created only when protect is enabled, so Log checks _loggingInitalized first to avoid
        /// touching a null queue.
        /// </summary>
        private ConcurrentQueue<SecurityLogItem> _queue;
        private PeriodicActionRunner _logFlushTimer;
        private bool _loggingInitalized;
        private TeamServerLogLevel LogLevel { get; set; }

        private readonly IConfiguration _config;
        private StreamWriter _logWriter;
        private readonly string _logDirectory;
        private string _initialFileName;
        private string _currentFileName;
        /// <summary>
        /// Zero selects the unsuffixed base file. Each rollover increments it, and CreateLogFile
        /// builds the next name from it.
        /// </summary>
        private int _currentFileIndex;
        /// <summary>
        /// Read only by CreateLogFile as the zero-padding width of backup names. It does not cap
        /// how many backups are created.
        /// </summary>
        private int _rolloverMax;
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
            // With protect off, the queue, writer and timer stay null and _loggingInitalized stays
            // false, so Log discards every message.
            if (!_config.GetBoolValue("protect.enable"))
            {
                return;
            }

            _rolloverMax = _config.GetIntValue("agent.logger.backups"); // This is what the sensors use but  just in case...
            // For example, a configured 0 or -3 becomes 1.
            _rolloverMax = _rolloverMax < 1 ? 1 : _rolloverMax;

            _queue = new ConcurrentQueue<SecurityLogItem>();

            LogLevel = _config.GetLogLevelValue("agent.security_logger.level");

            // Base path with no extension; CreateLogFile adds ".log" or a numbered suffix plus
            // ".log".
            _initialFileName = Path.Combine(_logDirectory, _logFileNameFormatter.FormatLogFile(LoggingType.Security, _loggingUtil.GetAspNetName(), DateTimeOffset.Now, false));

            try
            {
                // Don't delete the log directory if it exists.
                // We may have been configured to log to the same directory the agent logs (sensors.log) to.
                var directoryExists = Directory.Exists(_logDirectory);
                if (!directoryExists)
                {
                    Directory.CreateDirectory(_logDirectory);
                }

                CreateLogFile();
            }
            catch (Exception e)
            {
                _eventLogger.LogEvent(LoggingLevel.Error, $"Error creating security log directory in {_currentFileName}. Error: \r\n{e}");
                _loggingInitalized = false;
                return;
            }

            // Started only after CreateLogFile succeeded, so the runner never starts without an
            // open writer.
            _logFlushTimer = new PeriodicActionRunner(FlushLogMessages, _flushTimeout, true);
            _loggingInitalized = true;

            Logging.GlobalLogger.Info(() => $"RASP security log initialized at {_initialFileName}.log");
        }

        private void CreateLogFile()
        {
            // Padding is _rolloverMax minus the digit count of the index, never below zero. With
            // _rolloverMax 5 and index 3 that is 4 zeros, giving "_00003.log". With index 12 it is
            // 3 zeros, giving "_00012.log".
            _currentFileName = _currentFileIndex == 0
                ? _initialFileName + ".log"
                : $"{_initialFileName}_{new string('0', Math.Max(0, _rolloverMax - _currentFileIndex.ToString().Length))}{_currentFileIndex}.log";

            // UTF8 with BOM might be a problem :-/
            var utf8ThatWillNotWriteTheFreakingBOM = new UTF8Encoding(false);
            // append: true adds to an existing file of the same name instead of truncating it. The
            // 4096-character buffer holds text until it fills or FlushLogMessages flushes it.
            _logWriter = new StreamWriter(_currentFileName, append: true, encoding: utf8ThatWillNotWriteTheFreakingBOM, bufferSize: 4096);
        }

        public void Log(TeamServerLogLevel logLevel, string logMessage)
        {
            // Compares the enum values as integers. A message is kept when its level value is no
            // greater than the configured level value.
            if (_loggingInitalized && (int)LogLevel >= (int)logLevel)
            {
                _queue.Enqueue(new SecurityLogItem(logLevel, logMessage));
            }
        }

        private void FlushLogMessages()
        {
            // Skips the flush when the queue is empty or no writer is open, for example after a
            // rollover failed to reopen a file.
            if (_queue.Count <= 0 || _logWriter == null)
            {
                return;
            }

            while (_queue.TryDequeue(out var item))
            {
                // Roll the log file to the next backup file
                if (_logWriter.BaseStream.Position > MaxLogFileSize)
                {
                    try
                    {
                        if (_logWriter != null)
                        {
                            if (_logWriter.BaseStream.CanWrite)
                            {
                                _logWriter.Close();
                            }

                            _logWriter = null;
                        }

                        // Incrementing before CreateLogFile moves the next write to the next
                        // numbered name, e.g. from index 0 to "_00001" when _rolloverMax is 4.
                        _currentFileIndex++;
                        CreateLogFile();
                    }
                    catch (Exception e)
                    {
                        _eventLogger.LogEvent(Common.Logs.LoggingLevel.Error, "Logging Exception while rolling security log files. Logging will be disabled.\r\n" + e);
                        // Clearing both the level and the flag stops Log from enqueuing. Messages
                        // still in the queue are not written.
                        LogLevel = TeamServerLogLevel.DISABLED;                    
                        _loggingInitalized = false;
                        return;
                    }
                }

                _logWriter.WriteLine(item.Message);
            }

            // One flush per drained batch pushes the buffered text to disk.
            _logWriter.Flush();
        }

        public bool IsTraceEnabled() =>
          LogLevel >= TeamServerLogLevel.TRACE;

        public bool IsDebugEnabled() =>
            LogLevel >= TeamServerLogLevel.DEBUG;

        public bool IsWarnEnabled() =>
            LogLevel >= TeamServerLogLevel.WARN;
    }

    /// <summary>
    /// Pairs a message with its level for the queue. The flush writes only Message.
    /// </summary>
    internal class SecurityLogItem
    {
        public SecurityLogItem(TeamServerLogLevel logLevel, string message)
        {
            LogLevel = logLevel;
            Message = message;
        }

        public TeamServerLogLevel LogLevel { get; private set; }
        public string Message { get; private set; }
    }
}
