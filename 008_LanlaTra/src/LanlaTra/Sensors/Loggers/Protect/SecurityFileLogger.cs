/*
 * Writes security log messages to disk through a queue that a periodic runner drains, starting a
 * new numbered file whenever the current one passes 100 MB. The constructor does all setup, and
 * only when protection is enabled: it builds the base file name, creates the directory, opens the
 * first file and then starts the runner that calls FlushLogMessages. Log only filters by the
 * configured level and enqueues. The queue, writer, file index and initialized flag are shared
 * between callers of Log and the flush runner.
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
using Telrario.Propagation;
using NLog;

namespace LanlaTra.Sensors.Loggers.Protect
{
    public class SecurityFileLogger : ISecurityFileLogger
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Interval handed to the periodic runner: 3 seconds, which is 3000 ms.
        /// </summary>
        private static readonly int _flushTimeout = (int) TimeSpan.FromSeconds(3).TotalMilliseconds;

        private const int MaxLogFileSize = 104857600; // 100MB
        private ConcurrentQueue<SecurityLogItem> _queue;
        private PeriodicActionRunner _logFlushTimer;
        /// <summary>
        /// Becomes true only after the file has opened and the runner has started. While it is
        /// false, Log drops every message.
        /// </summary>
        private bool _loggingInitalized;
        private TeamServerLogLevel LogLevel { get; set; }
        private readonly string _logDirectory;
        private StreamWriter _logWriter;
        private string _initialFileName;
        private string _currentFileName;
        private readonly IEventLogger _eventLogger;
        private readonly ILoggingUtil _loggingUtil;
        
        /// <summary>
        /// Zero means the base file without a suffix. Each rollover increments it, and
        /// CreateLogFile appends it as a numeric suffix.
        /// </summary>
        private int _currentFileIndex;

        /// <summary>
        /// Read from the backups setting and kept at 1 or more. CreateLogFile uses it as the
        /// zero-padded width of the rollover suffix.
        /// </summary>
        private int _rolloverMax;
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
            // Setup runs once, from the constructor. A logger built while protection is off stays
            // uninitialized, and nothing here sets it up later.
            Initialize();
        }

        private void Initialize()
        {
            var enabled = _config.GetBoolValue("protect.enable");
            if (enabled)
            {
                _rolloverMax = _config.GetIntValue("agent.logger.backups");    
                // Values below 1, such as 0 or -3, become 1.
                _rolloverMax = _rolloverMax < 1 ? 1 : _rolloverMax;

                _queue = new ConcurrentQueue<SecurityLogItem>();

                LogLevel = _config.GetLogLevelValue("agent.security_logger.level");
                
                // Stored without an extension. CreateLogFile adds either ".log" or an underscore,
                // a padded index and ".log".
                _initialFileName = Path.Combine(_logDirectory,
                    _logFileNameFormatter.FormatLogFile(LoggingType.Security, _loggingUtil.GetAspNetName(), DateTimeOffset.Now, false));

                try
                {
                    if (!Directory.Exists(_logDirectory))
                    {
                        Directory.CreateDirectory(_logDirectory);
                    }

                    CreateLogFile();

                }
                catch (Exception ex)
                {
                    _eventLogger.LogEvent(LoggingLevel.Error, string.Format("Error creating security log directory in {0}. Error: \r\n{1}", _currentFileName, ex));
                    _loggingInitalized = false;
                    // Returning here skips creating the flush runner, so the flag stays false and
                    // Log ignores all input.
                    return;
                }
                // Created only after the first file opened, so each tick always has a writer to
                // start with.
                _logFlushTimer = new PeriodicActionRunner(FlushLogMessages, _flushTimeout, true);
                _loggingInitalized = true;
                
                Logging.GlobalLogger.Info(() => "RASP security log initialized at " + _initialFileName + ".log");
            }
        }

        private void CreateLogFile()
        {
            if (_currentFileIndex == 0)
            {
                _currentFileName = $"{_initialFileName}.log";
            }
            else
            {
                // if rolling over, append numbers
                var paddingZeros = new string('0', Math.Max(0, _rolloverMax - _currentFileIndex.ToString().Length));
                _currentFileName = $"{_initialFileName}_{paddingZeros}{_currentFileIndex}.log";
            }

            var utf8NoBom = new UTF8Encoding(false);
            // Passing true for append makes the writer continue at the end of an existing file of
            // the same name. Output is UTF-8 without a BOM, through a 4096-byte buffer.
            _logWriter = new StreamWriter(_currentFileName, true, utf8NoBom, 4096);
        }

        public void Log(TeamServerLogLevel logLevel, string logMessage)
        {
            if (_loggingInitalized)
            {
                // A message is dropped when its level's enum value is greater than the configured
                // LogLevel. The Is*Enabled checks use the same ordering.
                if (LogLevel < logLevel) return;

                _queue.Enqueue(new SecurityLogItem(logLevel, logMessage));
            }
            
        }
        /// <summary>
        /// This method removes backed up log messages out of the queue and writes them to 
        /// disk
        /// </summary>
        private void FlushLogMessages()
        {
            // Nothing happens on a tick when the queue is empty or no writer is open.
            if (_queue.Count > 0 && _logWriter != null)
            {
                while (_queue.TryDequeue(out var item))
                {
                    // The size check runs before each line is written, so a file ends somewhat
                    // past the limit rather than exactly at it.
                    if (_logWriter.BaseStream.Position > MaxLogFileSize)
                    {
                        try
                        {
                            if (_logWriter != null)
                            {
                                if (_logWriter.BaseStream.CanWrite)
                                {
                                    _logWriter.Close();
                                    _logWriter = null;
                                }
                            }

                            // The index is raised before CreateLogFile is called, so the new file
                            // gets the next suffix, for example base.log followed by base_1.log.
                            _currentFileIndex++;
                            CreateLogFile();
                        }
                        catch (Exception ex)
                        {
                            // Any failure while closing or opening a file turns logging off for
                            // good. The level becomes DISABLED and the flag false, and any items
                            // still queued are never written.
                            _eventLogger.LogEvent(LoggingLevel.Warn, "Logging Exception while rolling security log files. Logging will be disabled.\r\n" + ex);

                            LogLevel = TeamServerLogLevel.DISABLED;
                            _loggingInitalized = false;
                            return;
                        }
                    }

                    _logWriter.WriteLine(item.Message);
                }

                // One flush per drain pushes the buffered lines out to the file.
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
}
