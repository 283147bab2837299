using System;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Logs;
using DalteNo.CommonConfig;
using DalteNo.Configurations.Enums;

namespace DalteNo.Config
{
	/// <summary>
	/// Core agent configuration.  You probably want the service config unless you're really sure.
	/// </summary>
	public class CoreConfig
	{
		private Version _currentVersion;

		/// <summary>
		/// This is the configuration for the core agent.
		/// </summary>
		public static CoreConfig Instance { get; set; }

		/// <summary>
		/// The config source used to read config values.
		/// </summary>
		public IConfigSource Source { get; private set; }

		/// <summary>
		/// This is the configuration for the core agent.
		/// </summary>
		/// <param name="source"></param>
		public CoreConfig(IConfigSource source)
		{
			this.Source = source;
			this.TeamServer = new TeamServerConfig(source);
			this.Sensors = new SensorConfig(source);
			this.CustomProperties = new Dictionary<string, string>();
		}

		// This is the internal value used to compare logging levels wit less than/greater than, and the name -> int mapping helper
		private static int LogLevelNameToInt(string name)
		{
			// Matching ignores case; any unknown name falls back to warn (2), and error and fatal
			// share level 1, so they cannot be told apart by comparison.
			switch (name.ToLower())
			{
				case "trace": return 5;
				case "debug": return 4;
				case "info": return 3;
				case "warn": return 2;
				case "error": return 1;
				case "fatal": return 1;
				case "disabled": return 0;
				default: return 2;
			}
		}

		/// <summary>
		/// Agent log level.
		/// </summary>
		public LoggingLevel LogLevel { get { return (LoggingLevel)LogLevelNameToInt(this.Source.Values.GetAppSetting("LogLevel", "warn")); } }

		/// <summary>
		/// This is the version of the core entry assembly (usually w3wp.exe), or the DalteNo assembly version if no entry assembly is found.
		/// </summary>
		public Version CurrentVersion
		{
			get
			{
				// The version is resolved once and cached; later calls return the cached value
				// without looking at the assemblies again.
				if (_currentVersion == null)
				{
					try
					{
						// GetEntryAssembly returns null when no managed entry point started the
						// process, so the executing assembly and then this type's assembly are
						// tried in turn.
						_currentVersion = Assembly.GetEntryAssembly()?.GetName()?.Version;

						// If there is no entry version, the assembly must be started outside of an entry point (e.g. started by a 3rd-party app)
						// (or it's in a unit test, so we're not bothering with a standardized unit test config if one was not found)
						if (_currentVersion == null)
						{
							_currentVersion = Assembly.GetExecutingAssembly()?.GetName()?.Version;
						}
						if (_currentVersion == null)
						{
							_currentVersion = this.GetType().Assembly?.GetName()?.Version;
						}
						if (_currentVersion == null) // shouldn't ever hit this, but just in case
						{
							// This fallback is returned without being cached, so every later call
							// repeats the whole lookup.
							return new Version(1, 0, 0, 0);
						}

						return _currentVersion;
					}
					catch (NullReferenceException e)
					{
						// After a NullReferenceException the fallback is cached, so the lookup is
						// not tried again.
						_currentVersion = new Version(1, 0, 0, 0);
						Logging.LogError("NullReferenceException getting current version from entry assembly:{0}", new object[] { e.Message });
					}
				}
				return _currentVersion;
			}
		}

		//
		// This must match what the Profiler expects!
		//
		/// <summary>
		/// This should actually be in the Profiler Commons... this is the profiler communications pipe name.
		/// </summary>
		public string PipeNameProfiler
		{
			get
			{
				// The profiler opens this pipe by the same literal name, so both sides must change
				// together.
				return @"TelrarioNamedPipe_F9767B38_Profiler";
			}
		}

		//
		// This must match what the Profiler expects!
		//
		/// <summary>
		/// Actually implemented in the Profiler config... this is the Protobuf serialization communications pipe name.
		/// </summary>
		public string PipeNameProtobuf
		{
			get
			{
				// Must stay identical to the name the profiler uses for the protobuf channel.
				return @"TelrarioNamedPipe_A0E9CA25_Protobuf";
			}
		}

		/// <summary>
		/// This value will set how often in milliseconds that we purge old findings from the cache
		/// 
		/// </summary>
		public int FindingCachePurgeInterval
		{
			// Milliseconds; the default 30000 runs a purge every 30 seconds.
			get { return Source.Values.GetAppSetting("FindingCachePurgeInterval", 30000); }
		}

		/// <summary>
		/// This value represents the life time of a finding in ms. Findings remain in memory for this long.
		/// </summary>
		public int FindingCacheRetainTime
		{
			// Milliseconds; the default 300000 keeps a finding for 5 minutes, which is ten purge
			// intervals at the default settings.
			get { return Source.Values.GetAppSetting("FindingCacheRetainTime", 300000); }
		}

		/// <summary>
		/// Should we log the benchmarking elapsed time log data?
		/// </summary>
		public bool LogBenchmark
		{
			get { return Source.Values.GetAppSetting("BenchmarkLog", false); }
		}

		/// <summary>
		/// Whether or not to log findings in detail
		/// </summary>
		public bool LogDetailedFindings
		{
			get { return Source.Values.GetAppSetting("LogDetailedFindings", false); }
		}

		/// <summary>
		/// Should we encrypt the protected web.config or machine.config sections
		/// </summary>
		public bool EncryptProtectedSettings
		{
			get { return Source.Values.GetAppSetting("EncryptProtectedSettings", true); }
		}

		/// <summary>
		/// Should we send DVNR info on touched resources?
		/// </summary>
		public bool LogDvnrReport
		{
			get { return Source.Values.GetAppSetting("LogDvnrReport", true); }
		}

		/// <summary>
		/// How much data is allowed to be left in the Profiler's buffer pool before force-returning the data
		/// </summary>
		public int MaxBufferPoolSize
		{
			get { return Source.Values.GetAppSetting("MaxBufferPoolSize", 15500000); }
		}

		/// <summary>
		/// How much data is allowed to be in one app's buffer before the Profiler will stop buffering data
		/// </summary>
		public int MaxBufferSize
		{
			get { return Source.Values.GetAppSetting("MaxBufferSize", 500000000); }
		}

		/// <summary>
		/// The server name to report to TeamServer
		/// </summary>
		public string ServerName
		{
			// Defaults to the machine name when no ServerName setting is present.
			get { return Source.Values.GetAppSetting("ServerName", System.Environment.MachineName); }
		}

		/// <summary>
		/// Server tags for data classification
		/// </summary>
		public string ServerTags
		{
			get { return Source.Values.GetAppSetting("ServerTags", ""); }
		}

		/// <summary>
		/// TeamServer Server Environment
		/// </summary>
		public ServerEnvironment ServerEnvironment
		{
			get
			{
				ServerEnvironment env;
				// The raw value is upper-cased before parsing, so "Default" matches DEFAULT; any
				// value that fails to parse also ends up as DEFAULT.
				if (!EnumHelpers.TryParse<ServerEnvironment>(Source.Values.GetAppSetting("ServerEnvironment", "Default").ToUpper(), out env))
				{
					env = ServerEnvironment.DEFAULT;
				}
				return env;
			}
		}

		/// <summary>
		/// Should we enable profiler chaining?
		/// </summary>
		public bool ProfilerChainingEnabled
		{
			get { return Source.Values.GetAppSetting("ProfilerChainingEnabled", false); }
		}

		/// <summary>
		/// Indicates whether to analyze files in the assessment page
		/// </summary>
		public bool ShouldFileAnalysisBePerformed
		{
			get { return Source.Values.GetAppSetting("AnalyzeFiles", true); }
		}

		/// <summary>
		/// Indicates whether to restart IIS when the .config is changed (so the settings are applied)
		/// </summary>
		public bool ShouldRestartIISOnConfigChange
		{
			get { return Source.Values.GetAppSetting("RestartIISOnConfigChange", true); }
		}

		/// <summary>
		/// Core sensor config
		/// </summary>
		public SensorConfig Sensors { get; private set; }

		/// <summary>
		/// This is app version (release, x.y.z or {RELEASE_NAME}, or branch name) that's assigned to the app
		/// Set using the 'Telrario.AppVersion' appSetting.
		/// </summary>
		public string VersionTag { get { return Source.Values.GetAppSetting("Telrario.AppVersion", string.Empty); } }

		/// <summary>
		/// This is an App Group that the app will be assigned to.  Set using the 'Telrario.AppGroup' appSetting.
		/// </summary>
		public string AppGroup { get { return Source.Values.GetAppSetting("Telrario.AppGroup", string.Empty); } }

		/// <summary>
		/// Team Server communications configuration
		/// </summary>
		public TeamServerConfig TeamServer { get; private set; }

		/// <summary>
		/// A place to hold on to a collection of agent-wide custom properties.
		/// </summary>
		public Dictionary<string, string> CustomProperties { get; private set; }
	}
}
