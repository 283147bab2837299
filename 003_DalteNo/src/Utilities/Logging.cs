/*
 * Writes the process's diagnostic log to size-capped text files and reports its own failures to
 * the Windows event log. One private instance owns the open writer, and every public method is
 * static and routes through it. Initialize must run first: it fixes the level, directory and
 * file-name prefix, opens file index 00000 and sets IsInitialized, which every writing method
 * checks. Each write checks the file size, rolls to the next numbered file when needed, and
 * appends one tab-separated line. A config-change handler can change the level at runtime, or
 * re-run Initialize when logging was off.
 */
using System;
using System.Diagnostics;
using System.IO;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.Logs;

namespace DalteNo.Utilities
{
    public class Logging : IDisposable
    {
        /// <summary>
        /// Private, so _instance is the only object; its writer, lock and disposed flag back all
        /// the static calls.
        /// </summary>
        private Logging()
        {
        }

        #region private fields and constants

        private bool _disposed;
        /// <summary>
        /// Null when no file is open; WriteLogMessage treats null or a non-writable stream as
        /// closed and drops the message.
        /// </summary>
        private StreamWriter _logWriter;

        /// <summary>
        /// Kept in statics so ConfigChanged can call Initialize again with the same source and
        /// directory.
        /// </summary>
        private static string _logSource;
        private static string _logDirectory;

        public const string EVENT_SOURCE = "TelrarioSvc";

        private const string LOG_FILENAME_FORMAT = "{0}_{1}_";
        private const string LOG_FILENAME_SEARCH_FORMAT = "_????_??_??_?????????_*.log";

        private const string EVENT_LOG_NAME = "Application";
        /// <summary>
        /// 104,857,600 bytes (100 MiB). The stream position is checked before each write, so a file
        /// can pass this by the one message that crosses it; the next write then rolls over.
        /// </summary>
        private const int MAX_LOGFILE_SIZE = 1024 * 1024 * 100;

        /// <summary>
        /// _initialFileName is the path prefix fixed by Initialize; CreateLogFile appends the
        /// five-digit index, so index 3 gives prefix + "00003.log".
        /// </summary>
        private static string _initialFileName;
        private static int _currentFileIndex;
        private static string _currentFileName;

        /// <summary>
        /// Per instance, but there is one instance, so all file writes and rollovers are
        /// serialized.
        /// </summary>
        private readonly object _syncObject = new object();

        #endregion

        #region static properties

        /// <summary>
        /// Becomes true only after a log file was opened; rollover failure and Dispose set it back
        /// to false.
        /// </summary>
        public static bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// Levels are compared numerically, LoggingDisabled lowest and Verbose highest, so a
        /// message is written when LogLevel &gt;= its level.
        /// </summary>
        public static LoggingLevel LogLevel { get; private set; }

        private static Logging _instance = new Logging();
        /// <summary>
        /// Held for all of Initialize so concurrent callers open only one file; a second call
        /// returns at once.
        /// </summary>
        private static object _initLock = new object();

        #endregion

        public static void SetLogLevel(string name)
        {
            LogLevel = ParseLogLevel(name);
        }

        /// <summary>
        /// Case-insensitive via ToLower; "fatal" shares Error, "off" and "disabled" both mean
        /// LoggingDisabled, and any unknown name gives Warning. A null name throws
        /// NullReferenceException.
        /// </summary>
        public static LoggingLevel ParseLogLevel(string name)
        {
            switch (name.ToLower())
            {
                case "trace":
                    return LoggingLevel.Verbose;
                case "debug":
                    return LoggingLevel.Debug;
                case "info":
                    return LoggingLevel.Info;
                case "warn":
                    return LoggingLevel.Warning;
                case "error":
                    return LoggingLevel.Error;
                case "fatal":
                    return LoggingLevel.Error;
                case "disabled":
                    return LoggingLevel.LoggingDisabled;
                case "off":
                    return LoggingLevel.LoggingDisabled;
            }

            return LoggingLevel.Warning;
        }

        /// <summary>
        /// Maps each message-level value one to one; any value outside the listed cases falls back
        /// to Warning.
        /// </summary>
        public static LoggingLevel ConvertLogLevel(TeamServerMessages.LogLevel level)
        {
            switch (level)
            {
                case TeamServerMessages.LogLevel.DEBUG:
                    return LoggingLevel.Debug;
                case TeamServerMessages.LogLevel.DISABLED:
                    return LoggingLevel.LoggingDisabled;
                case TeamServerMessages.LogLevel.ERROR:
                    return LoggingLevel.Error;
                case TeamServerMessages.LogLevel.INFO:
                    return LoggingLevel.Info;
                case TeamServerMessages.LogLevel.TRACE:
                    return LoggingLevel.Verbose;
                case TeamServerMessages.LogLevel.WARN:
                    return LoggingLevel.Warning;
                default:
                    return LoggingLevel.Warning;
            }
        }

        public static void Initialize(string logSource, LoggingLevel logLevel, string logDirectory, IConfig config)
        {
            lock (_initLock)
            {
                if (IsInitialized)
                {
                    return;
                }

                _logSource = logSource;
                // A value cast from an out-of-range integer is replaced by Warning.
                LogLevel = (logLevel >= LoggingLevel.LoggingDisabled && logLevel <= LoggingLevel.Verbose) ? logLevel : LoggingLevel.Warning;

                // Subscribed before the disabled check, so a later config change can still switch
                // logging on.
                if (config != null)
                {
                    //register for changes to the CommonConfig
                    config.ConfigChanged += ConfigChanged;
                }

                // Leaves IsInitialized false, so every level-checked and LogAlways call does
                // nothing.
                if (LogLevel == LoggingLevel.LoggingDisabled)
                {
                    //logging disabled - no need to initialize anything
                    return;
                }

                _currentFileIndex = 0;

                try
                {
                    if (string.IsNullOrEmpty(logDirectory))
                    {
                        throw new ArgumentException("Logging was initialized with an empty log directory.");
                    }

                    _logDirectory = logDirectory;

                    if (!Directory.Exists(_logDirectory))
                    {
                        Directory.CreateDirectory(_logDirectory);
                    }

                    // Builds "<directory>/<source>_yyyy_MM_dd_HHmmssfff_", to which CreateLogFile
                    // adds the index and ".log".
                    _initialFileName = Path.Combine(_logDirectory, string.Format(LOG_FILENAME_FORMAT, _logSource, DateTime.Now.ToString("yyyy_MM_dd_HHmmssfff")));

                    _instance.CreateLogFile();
                    IsInitialized = true;
                }
                catch (Exception ex)
                {
                    // Any failure, including the empty-directory check, goes only to the event
                    // log; IsInitialized stays false, so logging stays off.
                    LogEvent(LoggingLevel.Error, string.Format("Error initializing logging:\r\n{0}", ex));
                }
            }
        }

        /// <summary>
        /// Runs on config changes; it acts only when "agent.logger.level" is among the changed keys
        /// and the parsed level differs from the current one.
        /// </summary>
        private static void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("agent.logger.level"))
            {
                var newLogLevel = ParseLogLevel(((IConfig)sender).GetStringValue("agent.logger.level"));

                if (LogLevel != newLogLevel)
                {
                    // Initialize is given a null config here so the handler is not subscribed a
                    // second time.
                    if (LogLevel == LoggingLevel.LoggingDisabled)
                    {
                        //we need to re-initialize if we're turning logging back on
                        Initialize(_logSource, newLogLevel, _logDirectory, null);
                    }
                    else
                    {
                        //need to make sure this shows up in the log regardless of where we're changing log levels to
                        LogAlways(LoggingLevel.Info, "Log level changed from '{0}' to '{1}'", LogLevel, newLogLevel);
                        // Switching to LoggingDisabled here keeps the file open and IsInitialized
                        // true, so level-checked calls stop but LogAlways still writes.
                        LogLevel = newLogLevel;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the file in append mode, UTF-8 without a byte-order mark, with a 512-character
        /// buffer. Failures are wrapped in LoggingException, which the rollover path catches by
        /// type.
        /// </summary>
        protected void CreateLogFile()
        {
            _currentFileName = string.Format("{0}{1}.log", _initialFileName, _currentFileIndex.ToString("D5"));

            try
            {
                var utf8EncodingNoBom = new System.Text.UTF8Encoding(false);
                _logWriter = new StreamWriter(_currentFileName, true, utf8EncodingNoBom, 512);
            }
            catch (Exception ex)
            {
                _logWriter = null;
                throw new LoggingException(string.Format("Error creating log file: {0} - [{1}] {2}", _currentFileName, ex.GetType(), ex));
            }
        }

        protected void WriteLogMessage(LoggingLevel logLevel, string logMessageFormat, params object[] args)
        {
            WriteLogMessage(logLevel, true, logMessageFormat, args);
        }

        /// <summary>
        /// Writes one line under the lock; formatMessage false keeps raw line breaks, which
        /// LogWithNewLines relies on.
        /// </summary>
        protected void WriteLogMessage(LoggingLevel logLevel, bool formatMessage, string logMessageFormat, params object[] args)
        {
            lock (_syncObject)
            {
                if (_logWriter == null || _logWriter.BaseStream == null || !_logWriter.BaseStream.CanWrite)
                {
                    // Logging is closed
                    return;
                }

                // Closes the full file and opens the next index, for example ..._00000.log to
                // ..._00001.log.
                if (_logWriter.BaseStream.Position > MAX_LOGFILE_SIZE)
                {
                    try
                    {
                        CloseLogFile();
                        _currentFileIndex++;
                        CreateLogFile();
                    }
                    catch (LoggingException ex)
                    {
                        //turn off logging and continue so we don't crash the host process.
                        LogEvent(LoggingLevel.Error, string.Format("Logging Exception while rolling log files. Logging will be disabled:{0}{1}", Environment.NewLine, ex));
                        // CreateLogFile already set _logWriter to null, so later calls also stop
                        // at the closed-stream check.
                        LogLevel = LoggingLevel.LoggingDisabled;
                        IsInitialized = false;
                    }
                    // Skips the write when the roll failed; LogLevel was just set to
                    // LoggingDisabled.
                    if (LogLevel == LoggingLevel.LoggingDisabled)
                    {
                        return;
                    }
                }

                string message;
                // With no arguments the text is used as is, so braces in a message built by a Func
                // overload are written without string.Format throwing.
                if (args != null && args.Length > 0)
                {
                    message = string.Format(logMessageFormat, args);
                }
                else
                {
                    message = logMessageFormat;
                }

                if (formatMessage)
                {
                    message = EscapeLineEndings(message);
                }

                // Produces a line such as
                // "yyyy.MM.dd<TAB>HH:mm:ss.fff<TAB>Info<TAB>12<TAB>message".
                _logWriter.Write(DateTime.Now.ToString("yyyy.MM.dd\tHH:mm:ss.fff\t"));
                _logWriter.Write(logLevel);
                _logWriter.Write("\t");
                _logWriter.Write(System.Threading.Thread.CurrentThread.ManagedThreadId);
                _logWriter.Write("\t");
                _logWriter.WriteLine(message);
                // Flushed after every line so entries are on disk even if the process ends without
                // Dispose.
                _logWriter.Flush();
            }
        }

        private void CloseLogFile()
        {
            if (_logWriter != null && _logWriter.BaseStream.CanWrite)
            {
                _logWriter.Close();
                _logWriter = null;
            }
        }

        /// <summary>
        /// Keeps each entry on one line: "a\r\nb" is written as the literal text a\r\nb.
        /// </summary>
        private static string EscapeLineEndings(string logMessage)
        {
            return logMessage.Replace("\r", "\\r").Replace("\n", "\\n");
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path closes the file; the flag makes repeat calls return early.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                // Dispose of managed resources
                CloseLogFile();
            }
            // Unmanaged resource cleanup
            IsInitialized = false;
            _disposed = true;
        }

        public static void DisposeInstance()
        {
            _instance.Dispose();
        }

        #endregion

        #region Log methods

        /// <summary>
        /// The level is checked before WriteLogMessage, so formatting costs nothing when the
        /// message is filtered out.
        /// </summary>
        public static void LogVerbose(string logMessageFormat, params object[] args)
        {
            if (IsInitialized && LogLevel >= LoggingLevel.Verbose)
            {
                _instance.WriteLogMessage(LoggingLevel.Verbose, logMessageFormat, args);
            }
        }

        /// <summary>
        /// The delegate runs only when the level passes, so expensive message text is built only
        /// when it will be written.
        /// </summary>
        public static void LogVerbose(Func<string> msgFunc)
        {
            Log(LoggingLevel.Verbose, msgFunc);
        }

        public static void LogDebug(string logMessageFormat, params object[] args)
        {
            if (IsInitialized && LogLevel >= LoggingLevel.Debug)
            {
                _instance.WriteLogMessage(LoggingLevel.Debug, logMessageFormat, args);
            }
        }

        public static void LogDebug(Func<string> msgFunc)
        {
            Log(LoggingLevel.Debug, msgFunc);
        }

        public static void LogInfo(string logMessageFormat, params object[] args)
        {
            if (IsInitialized && LogLevel >= LoggingLevel.Info)
            {
                _instance.WriteLogMessage(LoggingLevel.Info, logMessageFormat, args);
            }
        }

        public static void LogInfo(Func<string> msgFunc)
        {
            Log(LoggingLevel.Info, msgFunc);
        }

        public static void LogWarning(string logMessageFormat, params object[] args)
        {
            if (IsInitialized && LogLevel >= LoggingLevel.Warning)
            {
                _instance.WriteLogMessage(LoggingLevel.Warning, logMessageFormat, args);
            }
        }

        public static void LogWarning(Func<string> msgFunc)
        {
            Log(LoggingLevel.Warning, msgFunc);
        }

        public static void LogError(string logMessageFormat, params object[] args)
        {
            if (IsInitialized && LogLevel >= LoggingLevel.Error)
            {
                _instance.WriteLogMessage(LoggingLevel.Error, logMessageFormat, args);
            }
        }

        public static void LogError(Func<string> msgFunc)
        {
            Log(LoggingLevel.Error, msgFunc);
        }

        /// <summary>
        /// Under the Conditional attribute, callers compiled without DEBUG drop the call and its
        /// argument evaluation entirely.
        /// </summary>
        [Conditional("DEBUG")] // These methods are ONLY used for local debugging and are only available in DEBUG
        public static void DebugLog(LoggingLevel logLevel, Func<string> msgFunc)
        {
            Log(logLevel, msgFunc);
        }

        [Conditional("DEBUG")] // These methods are ONLY used for local debugging and are only available in DEBUG
        public static void DebugLog(LoggingLevel logLevel, string logMessageFormat, params object[] args)
        {
            Log(logLevel, logMessageFormat, args);
        }

        [Conditional("DEBUG")] // same as the above except this one logs regardless of the log level
        public static void DebugLogAlways(LoggingLevel logLevel, string logMessageFormat, params object[] args)
        {
            LogAlways(logLevel, logMessageFormat, args);
        }

        public static void Log(LoggingLevel logLevel, Func<string> msgFunc)
        {
            if (IsInitialized && LogLevel >= logLevel)
            {
                var msg = msgFunc();
                _instance.WriteLogMessage(logLevel, msg);
            }
        }

        public static void Log(LoggingLevel logLevel, string logMessageFormat, params object[] args)
        {
            if (IsInitialized && LogLevel >= logLevel)
            {
                _instance.WriteLogMessage(logLevel, logMessageFormat, args);
            }
        }

        /// <summary>
        /// For text that should keep its line breaks; it is neither formatted nor escaped.
        /// </summary>
        public static void LogWithNewLines(LoggingLevel logLevel, string logMessageFormat)
        {
            if (IsInitialized && LogLevel >= logLevel)
            {
                _instance.WriteLogMessage(logLevel, false, logMessageFormat);
            }
        }

        /// <summary>
        /// Ignores the level but still needs IsInitialized, so it writes nothing when Initialize
        /// failed or the level was disabled at start.
        /// </summary>
        public static void LogAlways(LoggingLevel logLevel, string logMessageFormat, params object[] args)
        {
            if (IsInitialized)
            {
                _instance.WriteLogMessage(logLevel, logMessageFormat, args);
            }
        }

        public static void LogAlways(LoggingLevel logLevel, Func<string> msgFunc)
        {
            if (IsInitialized)
            {
                var msg = msgFunc();
                _instance.WriteLogMessage(logLevel, msg);
            }
        }

        /// <summary>
        /// Does not need Initialize. Verbose, Debug, Info and unknown levels become Information
        /// entries. Errors while creating the source or writing the entry are swallowed, so this
        /// call is usable from error paths.
        /// </summary>
        public static void LogEvent(LoggingLevel logLevel, string eventMessage)
        {
            EventLogEntryType logEntryType;

            switch (logLevel)
            {
                case LoggingLevel.Verbose:
                    logEntryType = EventLogEntryType.Information;
                    break;
                case LoggingLevel.Debug:
                    logEntryType = EventLogEntryType.Information;
                    break;
                case LoggingLevel.Info:
                    logEntryType = EventLogEntryType.Information;
                    break;
                case LoggingLevel.Warning:
                    logEntryType = EventLogEntryType.Warning;
                    break;
                case LoggingLevel.Error:
                    logEntryType = EventLogEntryType.Error;
                    break;
                default:
                    logEntryType = EventLogEntryType.Information;
                    break;
            }

            try
            {
                if (!EventLog.SourceExists(EVENT_SOURCE))
                {
                    EventLog.CreateEventSource(EVENT_SOURCE, EVENT_LOG_NAME);
                }
            }
            catch(Exception)
            { /* probably in a sandbox */ }
            try
            {
                EventLog.WriteEntry(EVENT_SOURCE, eventMessage, logEntryType);
            }
            catch (Exception)
            { /* probably in a sandbox */ }
        }

        #endregion
    }
}
