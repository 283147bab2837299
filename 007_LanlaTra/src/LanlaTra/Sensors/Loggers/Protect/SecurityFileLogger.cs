/*
 * Writes security log messages to a size-rolled text file in the log directory, holding them in an
 * in-memory queue between writes. Construction reads the configuration and, only when protection
 * is enabled, opens the first file and starts a timer that drains the queue every three seconds.
 * Callers enqueue through Log from any thread; after setup only FlushLogMessages touches the
 * writer, and it switches to a new indexed file once the current one passes 100 MB. A failure
 * while opening or rolling turns logging off, and nothing in this class turns it back on.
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

namespace LanlaTra.Sensors.Loggers.Protect
{
    public class SecurityFileLogger : ISecurityFileLogger
    {
        private const int MaxLogFileSize = 100 * 1024 * 1024; // 100 MB

        /// <summary>
        /// Stays null when protection is disabled; Log never reaches it then because
        /// _loggingInitalized is false.
        /// </summary>
        private ConcurrentQueue<SecurityLogItem> _queue;

        private PeriodicActionRunner _logFlushTimer;
        /// <summary>
        /// Gates Log; set true only after the file opens and the flush timer starts, and set false
        /// on any setup or rollover failure.
        /// </summary>
        private bool _loggingInitalized;
        private StreamWriter _logWriter;

        private string _initialFileName;
        private string _currentFileName;
        private int _currentFileIndex;
        private int _rolloverMax;

        private readonly IConfiguration _config;
        private readonly string _logDirectory;
        private readonly IEventLogger _eventLogger;
        private readonly ILoggingUtil _loggingUtil;
        private readonly ILogFileNameFormatter _logFileNameFormatter;
        private static readonly int _flushTimeout = (int) TimeSpan.FromSeconds(3).TotalMilliseconds;

        private TeamServerLogLevel LogLevel { get; set; }

        public SecurityFileLogger(IConfiguration config, ITelrarioDirectoryProvider directoryProvider, IEventLogger eventLogger, ILoggingUtil loggingUtil, ILogFileNameFormatter logFileNameFormatter)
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
            if (!_config.GetBoolValue(PROPERTY_KEYS.ProtectEnable))
            {
                return;
            }

            _rolloverMax = _config.GetIntValue(PROPERTY_KEYS.AgentLoggerBackups);
            // Clamps to at least 1; the value only sets the digit width of rolled file indexes.
            _rolloverMax = _rolloverMax < 1 ? 1 : _rolloverMax;

            _queue = new ConcurrentQueue<SecurityLogItem>();
            LogLevel = _config.GetLogLevelValue(PROPERTY_KEYS.AgentSecurityLoggerLevel);
            // Base path without extension; CreateLogFile appends '.log' or an index suffix to it.
            _initialFileName = Path.Combine(_logDirectory, _logFileNameFormatter.FormatLogFile(LoggingType.Security, _loggingUtil.GetAspNetName(), DateTimeOffset.Now, false));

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
                _eventLogger.LogEvent(LoggingLevel.Error, $"Error creating security log directory in {_currentFileName}. Error: \r\n{e}");
                _loggingInitalized = false;
                return;
            }

            // Drains the queue on a 3000 ms period into the file opened above.
            _logFlushTimer = new PeriodicActionRunner(FlushLogMessages, _flushTimeout, true);
            _loggingInitalized = true;

            Logging.GlobalLogger.Info(() => "RASP security log initialized at " + _initialFileName + ".log");
        }

        private void CreateLogFile()
        {
            if (_currentFileIndex == 0)
            {
                _currentFileName = _initialFileName + ".log";
            }
            else
            {
                // Pads the index to _rolloverMax digits, e.g. _rolloverMax 3 and index 7 give
                // "_007"; an index with more digits than _rolloverMax gets no padding.
                var fileIndexPadding = new string('0', Math.Max(0, _rolloverMax - _currentFileIndex.ToString().Length));
                _currentFileName = $"{_initialFileName}_{fileIndexPadding}{_currentFileIndex}.log";
            }

            var encoding = new UTF8Encoding(false);
            // Opens in append mode, so an existing file of the same name is extended rather than
            // replaced; UTF-8 without a byte order mark, 4 KB buffer.
            _logWriter = new StreamWriter(_currentFileName, true, encoding, 4 * 1024);
        }

        public void Log(TeamServerLogLevel logLevel, string logMessage)
        {
            // Drops messages when setup failed or was skipped, and any whose level is above the
            // configured one, in the ordering the Is*Enabled checks use, where larger means more
            // verbose.
            if (!_loggingInitalized || LogLevel < logLevel)
            {
                return;
            }

            _queue.Enqueue(new SecurityLogItem(logLevel, logMessage));
        }

        private void FlushLogMessages()
        {
            if (_queue.Count > 0 && _logWriter != null)
            {
                while (_queue.TryDequeue(out var logItem))
                {
                    // Position includes existing content of an appended file but not bytes still
                    // held in the writer's 4 KB buffer, so the rollover check can trail the true
                    // size slightly.
                    var currentByteCount = _logWriter.BaseStream.Position;
                    if (currentByteCount > MaxLogFileSize)
                    {
                        try
                        {
                            if (_logWriter?.BaseStream.CanWrite == true)
                            {
                                _logWriter.Close();
                                _logWriter = null;
                            }

                            // Indexes grow by one per rollover, e.g. base 'x' with _rolloverMax 1
                            // gives x.log, then x_1.log, then x_2.log.
                            _currentFileIndex++;
                            CreateLogFile();
                        }
                        catch (Exception e)
                        {
                            // From here on Log rejects every new message.
                            _eventLogger.LogEvent(LoggingLevel.Error, "Logging Exception while rolling security log files. Logging will be disabled.\r\n" + e);
                            _loggingInitalized = false;
                            LogLevel = TeamServerLogLevel.DISABLED;
                            return;
                        }
                    }

                    _logWriter.WriteLine(logItem.Message);
                }
                // One flush per drain pushes the whole batch from the buffer to the file.
                _logWriter.Flush();
            }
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
    }

    /// <summary>
    /// Queue entry pairing a message with its level; only Message reaches the file.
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
