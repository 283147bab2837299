/*
 * Reads configuration from a YAML file on disk and reloads it when the file changes. Initialize
 * resolves the path, parses the file, then watches that single file. Each Changed event goes
 * through a debounce action that calls ReadChangedConfigFile to reparse with retries and notify
 * listeners. TryGetValue reads whichever dictionary was stored last.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalteNo.Configurations.Enums;
using DalteNo.Configurations.Util;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DalteNo.CommonConfig;
using DalteNo.Configurations.Internals.ValueSources;

namespace DalteNo.Configurations.ValueSources
{
	public class FileConfigValueSource : ValueSource, IFileConfigValueSource
	{
		private const string EnvironmentVariable = "TELRARIO_CONFIG_PATH";
		private const string CommonConfigFileName = "telrario_security.yaml";
		/// <summary>
		/// Records which step of GetPath found the file, or NotFound; set as a side effect of
		/// GetPath.
		/// </summary>
		public ConfigOrigin ConfigOrigin { get; private set; }
		private Dictionary<string, string> _fileConfiguration;
		private readonly ILanlaTraRuntime _runtime;
		private readonly ITelrarioDirectoryProvider _directoryProvider;
		private readonly IFile _file;
		private readonly IEnvironment _environment;
		private string _configFilePath;
		private readonly IFileWatcher _fileWatcher;
		private readonly IDebounceFactory _debounceFactory;
		private readonly int _debounceInterval;
		private IDebounceAction _debounceAction;

		public FileConfigValueSource(ILanlaTraRuntime runtime
			, ITelrarioDirectoryProvider directoryProvider
			, IFile file
			, IEnvironment environment
			, IFileWatcher fileWatcher
			, IDebounceFactory debounceFactory)
		{

			_runtime = runtime;
			_directoryProvider = directoryProvider;
			_file = file;
			_environment = environment;
			_fileWatcher = fileWatcher;
			_debounceFactory = debounceFactory;
			_debounceInterval = 2000; // how long to wait until reading from file after FileWatcher event
		}

		public bool TryGetValue(string key, out string value)
		{
			return _fileConfiguration.TryGetValue(key, out value);
		}

		/// <summary>
		/// Replaces the dictionary only when parsing succeeds; a null stream is logged and the
		/// previous dictionary is left as it was.
		/// </summary>
		private void ParseCommonConfigIntoDictionary()
		{
			using (var stream = _file.OpenRead(_configFilePath))
			{
				if (stream == null)
				{
					Logs.Logging.LogError("Invalid stream from file at:{0}", _configFilePath);
					return;
				}

				_fileConfiguration = YamlParser.ParseCommonConfigIntoDictionary(stream);
			}
		}
		/// <summary>
		/// Tries the environment variable, then the data directory, then on CoreCLR a sibling
		/// dotnet directory; the first existing file's full path wins, otherwise an empty string is
		/// returned.
		/// </summary>
		private string GetPath()
		{
			var configFilePath = _environment.GetEnvironmentVariable(EnvironmentVariable);
			if (!string.IsNullOrEmpty(configFilePath))
			{
				if (_file.Exists(configFilePath))
				{
					ConfigOrigin = ConfigOrigin.EnvironmentVariable;
					return Path.GetFullPath(configFilePath);
				}

				// An environment variable pointing at a missing file is not fatal; the search
				// continues with the default location.
				Logs.Logging.LogError("Config file location specified via env var not found at '{0}'. Falling back to default location.", configFilePath);
			}

			configFilePath = Path.Combine(_directoryProvider.DataDirectory, CommonConfigFileName);
			if (_file.Exists(configFilePath))
			{
				ConfigOrigin = ConfigOrigin.DefaultLocation;
				return Path.GetFullPath(configFilePath);
			}

			// Fallback to default dotnet location if config file not found in expected location
			if (_runtime.IsCoreClr)
			{
				Logs.Logging.LogInfo(() => "Config file at default location not found '" + configFilePath + "'. Falling back to default dotnet location.");
				// Skipped when the data directory is empty or is itself a root such as /, where
				// going up with .. has no parent to reach.
				if (!string.IsNullOrEmpty(_directoryProvider.DataDirectory) && (Path.GetPathRoot(_directoryProvider.DataDirectory) != _directoryProvider.DataDirectory))
				{
					// Example: data directory /var/x/agent gives
					// /var/x/agent/../dotnet/telrario_security.yaml, normalised by GetFullPath to
					// /var/x/dotnet/telrario_security.yaml.
					var dotnetPath = Path.Combine(
						Path.Combine(_directoryProvider.DataDirectory,string.Format("..{0}dotnet", Path.DirectorySeparatorChar)),
						CommonConfigFileName);
					if (_file.Exists(dotnetPath))
					{
						ConfigOrigin = ConfigOrigin.NetCoreFallback;
						return Path.GetFullPath(dotnetPath);
					}
				}
			}

			ConfigOrigin = ConfigOrigin.NotFound;
			Logs.Logging.LogInfo(() => "Did not find yaml config file at default location:" + configFilePath);
			return string.Empty;
		}

		/// <summary>
		/// The reparse and notification retry together, so listeners hear of a change only after
		/// the new dictionary is stored. If retries end in RetryAggregateException, each inner
		/// error is logged and the previous dictionary stays.
		/// </summary>
		private void ReadChangedConfigFile()
		{
			try
			{
				RetryHelper.Do(() =>
				{
					ParseCommonConfigIntoDictionary();
					OnSourceChanged(null);
					Logs.Logging.LogVerbose(() => "FileConfigProvider.ReadChangedConfigFile. Config has been changed and issued notifications.");
				}, new ExponentialBackoffRetryStrategy(5, 500, 1000, 10000));
			}
			catch (RetryAggregateException e)
			{
				Logs.Logging.LogError("Could not get updated config from yaml file.");
				foreach (var taskException in e.TaskExceptions)
				{
					Logs.Logging.LogError("Error: " + taskException);
				}
			}
		}

		public override void Initialize()
		{
			_configFilePath = GetPath();
			// With no file found, an empty dictionary keeps TryGetValue working, and no watcher or
			// debounce action is set up, so a file created later is not picked up.
			if (String.IsNullOrEmpty(_configFilePath))
			{
				Logs.Logging.LogInfo("Failed to a find valid config file location.");
				_fileConfiguration = new Dictionary<string, string>();
				return;
			}
			Logs.Logging.LogInfo("Using yaml file from " + _configFilePath);

			ParseCommonConfigIntoDictionary();

			// The debounce action must exist before events are enabled below, since OnChanged
			// invokes it.
			_debounceAction = _debounceFactory.Create(ReadChangedConfigFile, _debounceInterval);

			var configFileName = Path.GetFileName(_configFilePath);
			_fileWatcher.Path = Path.GetDirectoryName(_configFilePath);
			_fileWatcher.Filter = configFileName;

			// Only watch for changes in specified file.
			_fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

			// Add event handler.
			_fileWatcher.Changed += new FileSystemEventHandler(OnChanged);

			// Begin watching.
			_fileWatcher.EnableRaisingEvents = true;
			Logs.Logging.LogVerbose(() => "Initializing file watcher on " + _fileWatcher.Path + "/" + _fileWatcher.Filter);
		}

		// Define the event handlers.
		private void OnChanged(object source, FileSystemEventArgs e)
		{
			// Reading is handed to the debounce action, which waits the interval set in the
			// constructor before calling ReadChangedConfigFile.
			_debounceAction.Invoke();
		}
	}
}
