using DalteNo.Utilities;
using LanlaTra.Sensors;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace LanlaTra.Sensors.Loggers.Protect
{
	/// <summary>
	/// Class is responsible for managing a log file and log formats around Rasp. This file will
	/// log information about Rasp activities that are occurring in the agent.
	/// </summary>
	public class SecurityFileLogger : ISecurityFileLogger
	{
		// max log size of 100MB
		private const int MAX_LOGFILE_SIZE = 100 << 20;

		private readonly IDataStructureFactory _dataStructureFactory;

		private LogLevel LogLevel { get; set; }
		private IQueue<SecurityLogItem> _queue;

		public AppInfo Application => _sensorInitState.Application;

		private PeriodicActionRunner _logFlushTimer;
		private readonly int _flushTimeout = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;

		private bool _loggingInitalized;

		private StreamWriter _logWriter;
		private string _initialFileName;
		private string _currentFileName;
		private int _currentFileIndex;

		private readonly SensorsInitState _sensorInitState;
		private readonly IConfig _config;
		private readonly string _logDirectory;

		public SecurityFileLogger(
			IConfig config, 
			IDataStructureFactory dataStructureFactory,
			ITelrarioDirectoryProvider directoryProvider,
			SensorsInitState sensorsInitState)
		{
			_dataStructureFactory = dataStructureFactory;
			_sensorInitState = sensorsInitState;
			_config = config;
			_logDirectory = directoryProvider.LogDirectory;
			Initialize();
		}

		private void Initialize()
		{
			if (!Logging.IsInitialized)
			{
				return;
			}

			if (!_config.GetBoolValue("protect.enable"))
			{
				return;
			}

			_queue = _dataStructureFactory.BuildConcurrentQueue<SecurityLogItem>();

			var logLevelSetting = _config.GetStringValue("agent.security_logger.level");
			var logLevel = ConfigUtil.ParseLogLevel(logLevelSetting);
			LogLevel = logLevel;

			var fileName = LoggingUtil.GetLogName("security");
			var fullPath = Path.Combine(_logDirectory, fileName);
			// The start timestamp is part of the base name, so each process start begins a new set
			// of files, e.g. "<name>_2024_01_31_235959123_00000.log".
			_initialFileName = Path.Combine(_logDirectory, fileName + "_" + DateTime.Now.ToString("yyyy_MM_dd_HHmmssfff"));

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
				// rather than spew into stdout if we can't write the file, we are just gonna disable
				Logging.LogEvent(
					LoggingLevel.Warn,
					$"Error creating security log directory in {_currentFileName}. Error: \r\n{e}");
				// With this flag false, Log drops every message, and no flush timer is ever
				// created.
				_loggingInitalized = false;
				return;
			}

			// we should _never_ be instantiated more than once, so this is at best
			// a single use timer.
			_logFlushTimer = new PeriodicActionRunner(
				FlushLogMessages, _flushTimeout, true);

			_loggingInitalized = true;

			Logging.LogInfo($"RASP security log initialized at {fullPath}");
		}

		private void CreateLogFile()
		{
			// The index is zero-padded to five digits, so rolled files sort in order by name.
			_currentFileName = _initialFileName + "_" + _currentFileIndex.ToString("D5") + ".log";
			var utf8WithoutBom = new UTF8Encoding(false); // UTF8Encoding(false) is without the BOM
			_logWriter = new StreamWriter(_currentFileName, true, utf8WithoutBom, 4096);
		}

		/// <inheritdoc />
		public void Log(LogLevel logLevel, string logMessage)
		{
			if (!_loggingInitalized)
			{
				return;
			}

			// The comparison treats higher LogLevel values as more verbose: a message is dropped
			// when its level is above the configured one.
			if (LogLevel < logLevel)
			{
				return;
			}
			_queue.Enqueue(new SecurityLogItem(logLevel, logMessage));
		}

		private void FlushLogMessages()
		{
			// this is called from the worker thread; a failed roll below can leave no writer
			if (_queue.GetCount() > 0 && _logWriter != null)
			{
				while (_queue.TryDequeue(out var logItem))
				{
					// The size is checked before each write, so a file can exceed 100 MB by up to
					// one message before it rolls.
					if (_logWriter.BaseStream.Position > MAX_LOGFILE_SIZE)
					{
						// file is too big... close and open new
						try
						{
							// Closes the old writer only when its stream is still writable; either
							// way a new file is opened with the next index.
							if (_logWriter is { BaseStream: { CanWrite: true } })
							{
								_logWriter.Close();
								_logWriter = null;
							}
							_currentFileIndex++;
							CreateLogFile();
						}
						catch (Exception e)
						{
							Logging.LogEvent(
								LoggingLevel.Warn,
								$"Logging Exception while rolling security log files. Logging will be disabled.\r\n{e}");
							// After a failed roll, both the level and the flag stop all further
							// logging; items still queued are left unwritten.
							LogLevel = LogLevel.OFF;
							_loggingInitalized = false;
							return;
						}
					}
					_logWriter.WriteLine(logItem.Message);
				}
				//flush the writer
				_logWriter.Flush();
			}
		}

		public bool IsTraceEnabled()
		{
			return LogLevel >= LogLevel.TRACE;
		}

		public bool IsDebugEnabled()
		{
			return LogLevel >= LogLevel.DEBUG;
		}

		public bool IsWarnEnabled()
		{
			return LogLevel >= LogLevel.WARN;
		}
	}

	internal class SecurityLogItem
	{
		public LogLevel LogLevel { get; private set; }
		public string Message { get; private set; }

		public SecurityLogItem(LogLevel logLevel, string message)
		{
			LogLevel = logLevel;
			Message = message;
		}
	}
}
