using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using NLog;

namespace LanlaTra.Model.Trace
{
	/// <summary>
	/// This class provides a cache between the hash code for the current method and
	/// the stack frames.
	///
	/// Resolving stack frames is a very slow expensive task as each stack frame
	/// needs to be resolved to a string of type+function(args). This makes 
	/// our cache on the resolved stack frame very performant.
	///
	/// For each method that we intercept, we get a stack trace. For the most part
	/// the stack trace is being being interecepted repeatedly. Computing the hash
	/// map key for stack trace is much faster than resolving the stack frames.
	/// </summary>
	public class StackTraceCache : IStackTraceCache, IDisposable
	{
		private readonly IStackTraceKeyCreator _stackTraceKeyCreator;

		private readonly IStackFrameResolver _stackFrameResolver;

		private readonly IConfiguration _config;

		/// <summary>
		/// These two flags are read on every call and can be rewritten at any time by
		/// OnConfigChanged.
		/// </summary>
		private bool _shouldLookUpFileInfo;
		private bool _shouldCacheStackTraces;
		private bool _stackTraceKeyCreatorReady;

		private long _cacheHit = 0;
		private long _cacheMiss = 0;
		private long _totalStackFrames = 0;

		// Protect stack trace cache properties
		private long _cacheHitProtect = 0;
		private long _cacheMissProtect = 0;
		private long _totalStackFramesProtect = 0;

		#region Key = HashCode of Stack Trace, Value= Stack Frames
		private ConcurrentDictionary<long, IReadOnlyList<string>> _stackFrameCache =
			new ConcurrentDictionary<long, IReadOnlyList<string>>();
		#endregion

		// Stack frame cache for Protect
		#region Key = HashCode of Stack Trace, Value= Stack Frames
		private ConcurrentDictionary<long, IReadOnlyList<ProtectionRuleSampleStackTraceElement>> _protectStackFrameCache =
			new ConcurrentDictionary<long, IReadOnlyList<ProtectionRuleSampleStackTraceElement>>();
		#endregion

		private static readonly ILogger Logger = NLogManager.CreateLogger("StackTraceCache");

		public StackTraceCache(IStackTraceKeyCreator stackTraceKeyCreator, IStackFrameResolver stackFrameResolver,
			IConfiguration config)
		{
			_stackTraceKeyCreator = stackTraceKeyCreator;
			_stackFrameResolver = stackFrameResolver;
			_config = config;
			ConfigureLookupFileInfo();
			ConfigureShouldCache();
			Logger.Trace(() =>
				$"StackTraceCache config. ShouldCacheStackTraces:{_shouldCacheStackTraces} ShouldLookUpFileInfo:{_shouldLookUpFileInfo}");
			// The handler is attached before the early return, so it runs even when caching starts
			// disabled; Dispose removes it.
			config.ConfigChanged += OnConfigChanged;
			// don't go through all of the cache stack trace setup if we don't have to
			if (!_shouldCacheStackTraces)
			{
				return;
			}

			// Caching stays off if the key creator fails to start, whatever the setting says.
			_shouldCacheStackTraces = _stackTraceKeyCreatorReady = SetupStackTraceKeyCreator();
		}

		public IReadOnlyList<string> GetStackTrace()
		{
			if (_shouldCacheStackTraces)
			{
				// #1 - calculate the hash code for the stack trace.
				// This is different based on the runtime environment .NetCore vs Full 
				var key = _stackTraceKeyCreator.GetHashCodeForCurrentStackTrace();

				return GetStackTraceWithCacheKey(key);
			}

			// if we are not caching, create the stack trace and resolve the stack frame strings
			return _stackFrameResolver.ResolveStackFrames(new StackTrace(1, _shouldLookUpFileInfo));
		}

		public IReadOnlyList<ProtectionRuleSampleStackTraceElement> GetProtectStackTrace()
		{
			if (_shouldCacheStackTraces)
			{
				// #1 - calculate the hash code for the stack trace.
				// This is different based on the runtime environment .NetCore vs Full 
				var key = _stackTraceKeyCreator.GetHashCodeForCurrentStackTrace();

				return GetProtectStackTraceWithCacheKey(key);
			}

			// if we are not caching, create the stack trace and resolve the stack frame strings
			return _stackFrameResolver.ResolveProtectStackFrames(new StackTrace(1, true));
		}

		/// <summary>
		/// Sets up the stack trace key creator for the current .NET runtime.
		/// Creation of the key is required for the stack trace cache to work. The key allows
		/// for quick lookups to get the resolved stack trace frames.
		/// </summary>
		/// <returns> True if the setup was successful, otherwise returns false. </returns>
		private bool SetupStackTraceKeyCreator()
		{
			try
			{
				var success = _stackTraceKeyCreator.Init();
				if (!success)
				{
					Logger.Error($"StackTraceKeyCreator.Init failed: Unsupported .NET CLR version - {Environment.Version}.  Disabling stack trace cache.");
					return false;
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "StackTraceKeyCreator.Init failed with error. Disabling stack trace cache.");
				return false;
			}

			return true;
		}

		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			if (e.ChangedValueKeys == null)
			{
				return;
			}

			// Turning on file lookup after a change could otherwise leave cached traces without
			// file info, which is why the text cache is replaced below.
			if (e.ChangedValueKeys.Contains("assess.stacktraces"))
			{
				ConfigureLookupFileInfo();
				Logger.Trace(() =>
					$"StackTraceCache ShouldLookUpFileInfo changed to '{_shouldLookUpFileInfo}' from config update");
			}

			if (e.ChangedValueKeys.Contains("assess.cache.enable_stacktrace_cache"))
			{
				// Re-enabling here starts the key creator if it has not started yet; if it fails,
				// caching stays off.
				ConfigureShouldCache();
				if (_shouldCacheStackTraces && !_stackTraceKeyCreatorReady)
				{
					_shouldCacheStackTraces = _stackTraceKeyCreatorReady = SetupStackTraceKeyCreator();
				}
				Logger.Trace(() =>
					$"StackTraceCache ShouldCacheStackTraces changed to '{_shouldCacheStackTraces}' from config update ");
			}

			// Only the text cache is replaced on a config change; the Protect cache keeps its
			// entries because it always requests file information.
			_stackFrameCache = new ConcurrentDictionary<long, IReadOnlyList<string>>();
		}

		private void ConfigureLookupFileInfo()
		{
			var trcfg = _config.GetStackTraceConfigurationValue("assess.stacktraces");
			_shouldLookUpFileInfo = trcfg == StackTraceConfiguration.All;
		}

		private void ConfigureShouldCache()
		{
			_shouldCacheStackTraces = _config.GetBoolValue("assess.cache.enable_stacktrace_cache");
		}

		/// <summary>
		/// Checks the stack frame cache for a resolved stack trace with the provided cache key.
		/// If not found, the stack trace is created and the frames are resolved and cached. 
		/// </summary>
		/// <param name="cacheKey">a long indicating the unique stack trace generated by the stack trace key creator</param>
		/// <returns> A list of method strings in the format: declaring_type.method_name(file_name:file_linenumber)</returns>
		private IReadOnlyList<string> GetStackTraceWithCacheKey(long cacheKey)
		{
			// The counters are read without synchronization, so this trace log is written roughly
			// once per hundred lookups, for example at totals of 99 and 199.
			if ((_cacheHit + _cacheMiss) % 100 == 99)
			{
				var hitRatio = (float)_cacheHit / (_cacheHit + _cacheMiss) * 100d;
				Logger.Trace(() => string.Format("{0} Cache Hits: {1:N0}, Misses: {2:N0}, Hit Ratio: {3:N2}%, ",
						nameof(GetStackTraceWithCacheKey), _cacheHit, _cacheMiss, hitRatio) +
					string.Format("Total Stack Trace Methods: {0:N0}, Resolver Cache Size: {1:N0}",
						_totalStackFrames, _stackFrameResolver.CacheSize));
			}

			// if we have already encountered this stack trace, just return it
			if (_stackFrameCache.TryGetValue(cacheKey, out var stackFrames))
			{
				Interlocked.Increment(ref _cacheHit);
				return stackFrames;
			}

			Interlocked.Increment(ref _cacheMiss);

			// otherwise create the stack trace and resolve the stack frame strings
			try
			{
				// Skipping one frame leaves this method out of the trace. Two callers with
				// different frames and the same key would share whichever list was cached first.
				var st = new StackTrace(1, _shouldLookUpFileInfo);
				stackFrames = _stackFrameResolver.ResolveStackFrames(st);
			}
			catch (System.Runtime.InteropServices.SEHException e)
			{
				Logger.Error(e, $"Error while creating stack trace - HResult: {e.HResult}");
				// The error is logged and then rethrown, so nothing is cached and the caller sees
				// the exception.
				throw;
			}

			// this may throw an overflow exception if we get too many methods called
			try
			{
				// TryAdd keeps the first list stored for a key, but this caller still returns its
				// own freshly resolved list.
				_stackFrameCache.TryAdd(cacheKey, stackFrames);
				Interlocked.Add(ref _totalStackFrames, stackFrames.Count);
			}
			catch (OverflowException e)
			{
				Logger.Error(e, "OverflowException while adding frames array to stack frame cache. Resetting dictionary.");
				// The whole dictionary is replaced, dropping every cached trace, and the current
				// result is still returned.
				_stackFrameCache = new ConcurrentDictionary<long, IReadOnlyList<string>>();
			}

			return stackFrames;
		}

		/// <summary>
		/// Checks the stack frame cache for a resolved stack trace with the provided cache key.
		/// If not found, the stack trace is created and the frames are resolved and cached. 
		/// </summary>
		/// <param name="cacheKey">a long indicating the unique stack trace generated by the stack trace key creator</param>
		/// <returns> A list of ProtectionRuleSampleStackTraceElements</returns>
		private IReadOnlyList<ProtectionRuleSampleStackTraceElement> GetProtectStackTraceWithCacheKey(long cacheKey)
		{
			if ((_cacheHitProtect + _cacheMissProtect) % 100 == 99)
			{
				var hitRatio = (float)_cacheHitProtect / (_cacheHitProtect + _cacheMissProtect) * 100d;
				Logger.Trace(() => string.Format("{0} Cache Hits: {1:N0}, Misses: {2:N0}, Hit Ratio {3:N2}%, ", nameof(GetProtectStackTraceWithCacheKey), _cacheHitProtect, _cacheMissProtect, hitRatio) +
										 string.Format("Total Stack Trace Methods: {0:N0}, Resolver Cache Size: {1:N0}", _totalStackFramesProtect, _stackFrameResolver.ProtectCacheSize));
			}

			// if we have already encountered this stack trace, just return it
			if (_protectStackFrameCache.TryGetValue(cacheKey, out var stackFrames))
			{
				Interlocked.Increment(ref _cacheHitProtect);
				return stackFrames;
			}

			Interlocked.Increment(ref _cacheMissProtect);

			// otherwise create the stack trace and resolve the stack frame strings
			var st = new StackTrace(1, true);
			stackFrames = _stackFrameResolver.ResolveProtectStackFrames(st);

			// this may throw an overflow exception if we get too many methods called
			try
			{
				_protectStackFrameCache.TryAdd(cacheKey, stackFrames);
				Interlocked.Add(ref _totalStackFramesProtect, stackFrames.Count);
			}
			catch (OverflowException e)
			{
				Logger.Error(e, "OverflowException while adding frames array to Protect stack frame cache. Resetting dictionary.");
				_protectStackFrameCache = new ConcurrentDictionary<long, IReadOnlyList<ProtectionRuleSampleStackTraceElement>>();
			}

			return stackFrames;
		}

		public void Dispose()
		{
			_config.ConfigChanged -= OnConfigChanged;
		}
	}
}
