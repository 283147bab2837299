/*
 * Buffers security log lines in a concurrent queue and writes them in batches to UTF-8 files in
 * the log directory, but only when protection is enabled. Callers enqueue through Log, which
 * filters by the configured level. A periodic runner drains the queue, writes each line and
 * flushes once per batch. Files are named from a start timestamp plus a five-digit index, and a
 * new file is opened once the current one passes 100 MiB. A failure while creating the directory,
 * opening the first file or rolling to a new file turns logging off.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace LanlaTra.Sensors.Loggers.Protect
{
    public class SecurityFileLogger : ISecurityFileLogger
    {
        public AppInfo Application { get { return sensorState.Application; } }
        private ConcurrentQueue<LogMessage> queue;
        private PeriodicActionRunner consumerThread;
        private bool isEnabled;
        private StreamWriter outputStream;
        private string fileName, fullFilePath;
        /// <summary>
        /// Counts rolled files for this instance, starting at 0.
        /// </summary>
        private int fileIndex = 0;

        private LogLevel logLevel { get; set; }
        private readonly int LogWriteIntervalMs = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;

        /// <summary>
        /// 100 * 1024 * 1024 = 104,857,600 bytes.
        /// </summary>
        private const int MaxLogFileSizeBytes = 100 * 1024 * 1024;
        private readonly SensorsInitState sensorState;
        private readonly IConfiguration config;
        private readonly string logPath;

        public SecurityFileLogger(IConfiguration config, ITelrarioDirectoryProvider directoryProvider, SensorsInitState sensorsInitState)
        {
            sensorState = sensorsInitState;
            this.config = config;
            logPath = directoryProvider.LogDirectory;
            // Configuration is read once here, and no change listener is registered.
            Init();
        }

        private void Init()
        {
            if (!config.GetBoolValue("protect.enable"))
            {
                return;
            }

            queue = new ConcurrentQueue<LogMessage>();

            logLevel = config.GetLogLevelValue("agent.security_logger.level");

            var securityLogName = LoggingUtil.GetLogName("security");
            var securityLogFileName = Path.Combine(logPath, securityLogName);
            // The timestamp runs to milliseconds, and GetNewLogWriter appends the index suffix to
            // this base name.
            fileName = Path.Combine(logPath, securityLogName + "_" + DateTime.Now.ToString("yyyy_MM_dd_HHmmssfff"));

            try
            {
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }

                GetNewLogWriter();
            }
            catch (Exception ex)
            {
                Logging.LogEvent(LoggingLevel.Error, $"Error creating security log directory in {fullFilePath}. Error: {System.Environment.NewLine}{ex.ToString()}");
                isEnabled = false;
                return;
            }

            consumerThread = new PeriodicActionRunner(ProcessLogMessageQueue, LogWriteIntervalMs, true);
            isEnabled = true;

            Logging.LogInfo(() => $"RASP security log initialized at {securityLogFileName}");
        }

        private void GetNewLogWriter()
        {
            // For example, fileIndex 3 yields a path ending in "_00003.log".
            fullFilePath = $"{fileName}_{fileIndex:D5}.log";
            var utf8NoBom = new UTF8Encoding(false);
            // Opening in append mode extends any existing file of the same name, and the encoding
            // writes no byte order mark.
            outputStream = new StreamWriter(fullFilePath, true, utf8NoBom, 4096);
        }

        public void Log(LogLevel logLevel, string logMessage)
        {
            // The isEnabled check also keeps Enqueue off the queue, which is null when protection
            // is off; a message passes only if its level does not compare above the configured
            // one.
            if (!isEnabled || this.logLevel < logLevel)
            {
                return;
            }

            queue.Enqueue(new LogMessage(logLevel, logMessage));
        }

        private void ProcessLogMessageQueue()
        {
            // Skipping the loop when the queue is empty avoids a flush on idle ticks.
            if (queue.Count > 0 && outputStream != null)
            {
                while (queue.TryDequeue(out LogMessage msg))
                {
                    // The check runs before each line. Position counts only bytes already pushed
                    // out of the writer's buffer, so a file can end somewhat past the limit.
                    if (outputStream.BaseStream.Position > MaxLogFileSizeBytes)
                    {
                        try
                        {
                            // Close old stream
                            if (outputStream != null && outputStream.BaseStream.CanWrite)
                            {
                                outputStream.Close();
                                outputStream = null;
                            }
                            // Open new one
                            fileIndex++;
                            GetNewLogWriter();
                        }
                        catch (Exception ex)
                        {
                            Logging.LogEvent(LoggingLevel.Error, $"Logging Exception while rolling security log files. Logging will be disabled.\r\n{ex}");
                            logLevel = LogLevel.DISABLED;
                            // Clearing isEnabled makes Log drop every later message.
                            isEnabled = false;
                            return;
                        }
                    }

                    outputStream.WriteLine(msg.LogMessageText);
                }

                // Flushing once per drained batch, not per line, keeps each tick to a single
                // flush.
                outputStream.Flush();
            }
        }

        public bool IsTraceEnabled() => logLevel >= LogLevel.VERBOSE;
        public bool IsDebugEnabled() => logLevel >= LogLevel.DEBUG;
        public bool IsWarnEnabled() => logLevel >= LogLevel.WARN;
    }

    /// <summary>
    /// Holds the level and text, but only the text is written to the file.
    /// </summary>
    class LogMessage
    {
        public LogLevel LogLevel { get; private set; }
        public string LogMessageText { get; private set; }

        public LogMessage(LogLevel logLevel, string logMessageText)
        {
            LogLevel = logLevel;
            LogMessageText = logMessageText;
        }
    }
}
