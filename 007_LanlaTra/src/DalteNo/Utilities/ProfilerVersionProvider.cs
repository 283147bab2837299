using DalteNo.Logs;
using DalteNo.Wrappers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DalteNo.Utilities
{
	/// <summary>
	/// Details the contents of the DLL on disk.
	/// </summary>
	public class ProfilerVersionInfo
	{
		/// <summary>
		/// The name of the module, e.g. "TelrarioProfiler.dll"
		/// </summary>
		public string ModuleName { get; set; }

		/// <summary>
		/// The full file path, e.g. "C:\TelrarioProfiler.dll"
		/// </summary>
		public string FilePath { get; set; }

		/// <summary>
		/// The version that was parsed from the profiler file.
		/// </summary>
		public Version Version { get; set; }

		public ProfilerVersionInfo(string moduleName, string filePath, Version version)
		{
			ModuleName = moduleName;
			FilePath = filePath;
			Version = version;
		}
	}

	/// <summary>
	/// Parses file version from profiler library file.
	/// </summary>
	public class ProfilerVersionProvider : IProfilerVersionProvider
	{
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ProfilerVersionProvider));

		private readonly IRuntimeUtil _runtimeUtil;
		private readonly IProcessWrap _processWrap;
		private readonly IProfilerPathProvider _profilerPathProvider;
		private readonly IProfilerFileVersionProvider _profilerFileVersionProvider;

		/// <summary>
		/// Retrieving the version info requires reading the file version of each profiler module.
		/// Faster to just store it.
		/// </summary>
		private readonly Lazy<IReadOnlyList<ProfilerVersionInfo>> _cache;

		/// <summary>
		/// Result of <see cref="GetExpectedProfilerNoCache"/> - the profiler that *would* be loaded.
		/// </summary>
		private readonly Lazy<ProfilerVersionInfo> _expectedProfiler;

		public ProfilerVersionProvider(
			IRuntimeUtil runtimeUtil,
			IProcessWrap processWrap,
			IProfilerPathProvider profilerPathProvidere,
			IProfilerFileVersionProvider profilerFileVersionProvider
		)
		{
			_runtimeUtil = runtimeUtil;
			_processWrap = processWrap;
			_profilerPathProvider = profilerPathProvidere;
			_profilerFileVersionProvider = profilerFileVersionProvider;
			// Lazy defaults to thread-safe execution and publication, so each list is built once
			// even under concurrent first access; an exception thrown by the factory would be
			// cached too.
			_cache = new Lazy<IReadOnlyList<ProfilerVersionInfo>>(GetAllTelrarioProfilersNoCache);
			// This lazy reads _cache.Value, so the first call to either getter may trigger the
			// module scan.
			_expectedProfiler = new Lazy<ProfilerVersionInfo>(GetExpectedProfilerNoCache);
		}

		/// <summary>
		/// Gets all Telrario profiler for this platform. Combined with current expected profiler,
		/// it should give us a complete picture of runtime profiling status.
		/// This value is computed once per application runtime.
		/// </summary>
		public IReadOnlyList<ProfilerVersionInfo> GetAllTelrarioProfilers() => _cache.Value;

		/// <summary>
		/// Gets the *expected* (<see cref="ProfilerPathProvider.ProfilerPath"/>) Telrario profiler used by this app, if any.
		/// This value is computed once per application runtime.
		/// May return null.
		/// </summary>
		public ProfilerVersionInfo GetCurrentTelrarioProfiler() => _expectedProfiler.Value;

		/// <summary>
		/// Attempts to load the current process modules, and filters for Telrario Profiler module(s), if any.
		/// If unavailable, returns an empty array.
		/// It should not be necessary to use this externally. If you need to use data, consume the output
		/// of <see cref="GetAllTelrarioProfilers"/> or <see cref="GetCurrentTelrarioProfiler"/>.
		/// This value is NOT cached.
		/// </summary>
		private IReadOnlyList<ProfilerVersionInfo> GetAllTelrarioProfilersNoCache()
		{
			try
			{
				var process = _processWrap.GetCurrentProcess();

				// I don't trust that this will work if executed too early in the CLR's lifetime.
				// The modules are probably not available yet..
				try
				{
					// Idle (id 0) and System (id 4) expose no module list, so an empty result is
					// returned instead of calling Modules.
					if (
						process.ProcessName.Equals("Idle", StringComparison.OrdinalIgnoreCase) && process.Id == 0 ||
						process.ProcessName.Equals("System", StringComparison.OrdinalIgnoreCase) && process.Id == 4
					)
					{
						Logger.Warn($"Loaded into '{process.ProcessName}', which does not have modules.");
						return Array.Empty<ProfilerVersionInfo>();
					}

					// Matching is a case-insensitive prefix, so any module name beginning with
					// TelrarioProfiler counts; modules with a null name or no readable version are
					// dropped.
					return _processWrap
						.GetCurrentProcess()
						.Modules
						.Where(x => x.ModuleName?.StartsWith("TelrarioProfiler", StringComparison.OrdinalIgnoreCase) is true)
						.Select(profilerModule => (profilerModule, version: _profilerFileVersionProvider.GetFileVersion(profilerModule)))
						.Where(info => info.version != null)
						.Select(info => new ProfilerVersionInfo(info.profilerModule.ModuleName, info.profilerModule.FileName, info.version))
						.ToList();
				}
				catch (Win32Exception lex)
				{
					// A Win32Exception from listing modules is logged only at debug level and
					// falls through to the empty result.
					Logger.Debug(lex, $"Process '{process.ProcessName}' may not have modules.");
				}
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, $"Error attempting to find 'TelrarioProfiler' modules in the current process.");
			}
			// Every failure path ends here, so callers get an empty list, never null.
			return Array.Empty<ProfilerVersionInfo>();
		}

		/// <summary>
		/// Retrieves the version of the profiler EXPECTED to be used by the current monitored application.
		/// This is a "guess", it may not actually be the version that is running, but it an educated one.
		/// </summary>
		private ProfilerVersionInfo GetExpectedProfilerNoCache()
		{
			string expectedProfilerPath = _profilerPathProvider.ProfilerPath;
			if (string.IsNullOrEmpty(expectedProfilerPath))
			{
				Logger.Debug($"The expected profiler could not be determined because ProfilerPath is unavailable.");
				return null;
			}

			try
			{
				// Both sides are normalized with GetFullPath so relative or differently formed
				// paths to the same file compare equal; the comparison stays case-sensitive.
				expectedProfilerPath = Path.GetFullPath(expectedProfilerPath);

				foreach (var info in _cache.Value)
				{
					// Modules without a file path cannot match and would make GetFullPath throw.
					if (string.IsNullOrEmpty(info.FilePath))
					{
						continue;
					}

					if (Path.GetFullPath(info.FilePath) == expectedProfilerPath)
					{
						return info;
					}
				}
			}
			catch (Exception ex)
			{
				// A path that GetFullPath rejects ends the search and yields null rather than an
				// exception.
				Logger.Warn(ex, $"An exception was thrown attempting to determine the expected profiler.");
			}
			return null;
		}
	}
}
