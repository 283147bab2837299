using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// A file logger to use for security messages that need to go to the security log file.  
    /// This logger can handle multiple threads.  
    /// </summary>
    public class SecurityFileLogger : ISecurityFileLogger
    {
        /// <summary>
        /// Max logfile size is 100 mb, containing utf-8 encoded text
        /// </summary>
        private const int MAX_LOGFILE_SIZE = 100 * 1024 * 1024;
        /// <summary>
        /// Queued messages are written by a timer every 3000 ms.
        /// </summary>
        private readonly int _flushTimeout = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;

        // public accessors
        public AppInfo Application { get { return _sensorInitState.Application; } }
        private LogLevel LogLevel { get; set; }

        /// <summary>
        /// Buffer to hold log messages received from multiple threads
        /// </summary>
        private ConcurrentQueue<SecurityLogItem> _queue;
        /// <summary>
        /// Timer to flush log messages from the queue to the log file
        /// </summary>
        private PeriodicActionRunner _logFlushTimer;
        /// <summary>
        /// Stays false when protect is disabled or file creation fails, so Log drops every message.
        /// </summary>
        private bool _loggingInitalized = false;
        /// <summary>
        /// StreamWriter - protected under lock and only accessed by one task at a time
        /// </summary>
        private StreamWriter _logWriter;
        private string _initialFileName = string.Empty;
        private string _currentFileName = string.Empty;
        /// <summary>
        /// Roll counter; files are named &lt;initial&gt;_00000.log, _00001.log and so on, all
        /// sharing one start timestamp.
        /// </summary>
        private int _currentFileIndex = 0;
        private readonly SensorsInitState _sensorInitState;
        private readonly IConfiguration _config;
        private readonly string _logDirectory;

        public SecurityFileLogger(IConfiguration config, ITelrarioDirectoryProvider directoryProvider, SensorsInitState sensorsInitState)
        {
            _sensorInitState = sensorsInitState;
            _config = config;
            _logDirectory = directoryProvider.LogDirectory;
            Initialize();
        }

        /// <summary>
        /// Initialize LoggingProvider.  If two threads are logging for the first time, one of them will initialize logging
        /// and the others will return (but possibly not log anything).
        /// </summary>
        private void Initialize()
        {
            //Do nothing if it is not enabled. This is also caught by a check in the LogsManager.
            if (_config.GetBoolValue("protect.enable") == false)
            {
                return;
            }

            _queue = new ConcurrentQueue<SecurityLogItem>();

            LogLevel = _config.GetLogLevelValue("agent.security_logger.level");
            string logName = LoggingUtil.GetLogName("security");

            // Use the first file name the entire time.  Use an index to control.
            string logFilePath = Path.Combine(_logDirectory, logName);
            // The timestamp is fixed at start-up, so rolled files group under one prefix per
            // process.
            _initialFileName = Path.Combine(_logDirectory, $"{logName}_{DateTime.Now:yyyy_MM_dd_HHmmssfff}");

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
                Logging.LogEvent(LoggingLevel.Error, $"Error creating security log directory in {_currentFileName}. Error: \r\n{e}");
                _loggingInitalized = false;
                return;
            }

            // The timer starts only after the writer exists; a failed roll can leave it null, which
            // FlushLogMessages checks.
            _logFlushTimer = new PeriodicActionRunner(FlushLogMessages, _flushTimeout, true);

            _loggingInitalized = true;
            Logging.LogInfo(() => "RASP security log initialized at " + logFilePath);
        }

        /// <summary>
        /// Create a new logging file using UTF-8 encoding
        /// </summary>
        private void CreateLogFile()
        {
            _currentFileName = string.Format("{0}_{1:D5}.log", _initialFileName, _currentFileIndex);

            // No BOM
            UTF8Encoding utf8ForFileNet = new UTF8Encoding(false);
            // Opened in append mode with a 4096 byte buffer; the bytes are visible only after the
            // flush that ends each drain.
            _logWriter = new StreamWriter(_currentFileName, true, utf8ForFileNet, 4096);
        }

        public void Log(LogLevel logLevel, string logMessage)
        {
            // Levels compare numerically, so a message passes when the configured level is at
            // least as verbose as its own.
            if (_loggingInitalized && (int)LogLevel >= (int)logLevel)
            {
                _queue.Enqueue(new SecurityLogItem(logLevel, logMessage));
            }
        }

        private void FlushLogMessages()
        {
            // Returns before Flush when there is nothing to write or no writer after a failed roll.
            if (_queue.Count <= 0 || _logWriter == null)
            {
                return;
            }

            SecurityLogItem securityLog;

            // We want to keep trying to dequeue until we get to an empty queue.
            while (_queue.TryDequeue(out securityLog))
            {
                // Check to see if we need to roll this log file
                if (_logWriter.BaseStream.Position > MAX_LOGFILE_SIZE)
                {
                    try
                    {
                        if (_logWriter != null && _logWriter.BaseStream.CanWrite)
                        {
                            _logWriter.Close();
                            _logWriter = null;
                        }

                        // Index is a sequence and not datetime.
                        _currentFileIndex++;
                        CreateLogFile();
                    }
                    catch (Exception e)
                    {
                        Logging.LogEvent(LoggingLevel.Error, $"Logging Exception while rolling security log files. Logging will be disabled.\r\n{e}");

                        // An error occurred, log messages will not be written
                        LogLevel = LogLevel.OFF;
                        _loggingInitalized = false;
                        return;
                    }
                }

                _logWriter.WriteLine(securityLog.Message);
            }

            // Flush after clearing the queue
            _logWriter.Flush();
        }

        /// <summary>
        /// Returns whether or not the TRACE level logs will be logged for performance testing
        /// </summary>
        public bool IsTraceEnabled()
        {
            return LogLevel >= LogLevel.TRACE;
        }

        /// <summary>
        /// Returns whether or not the DEBUG level logs will be logged for performance testing
        /// </summary>
        public bool IsDebugEnabled()
        {
            return LogLevel >= LogLevel.DEBUG;
        }

        /// <summary>
        /// Returns whether or not the WARN level logs will be logged for performance testing
        /// </summary>
        public bool IsWarnEnabled()
        {
            return LogLevel >= LogLevel.WARN;
        }
    }

    /// <summary>
    /// Holds Message and level for creating a log
    /// </summary>
    class SecurityLogItem
    {
        public SecurityLogItem(LogLevel logLevel, string message)
        {
            LogLevel = logLevel;
            Message = message;
        }

        public LogLevel LogLevel { get; private set; }
        public string Message { get; private set; }
    }
}
