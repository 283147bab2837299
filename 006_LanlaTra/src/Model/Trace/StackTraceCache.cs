using System;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Logs;
using System.Diagnostics;

namespace LanlaTra.Model.Trace
{
    public class StackTraceCache : IStackTraceCache
    {
        private readonly IStackTraceKeyCreator _stackTraceKeyCreator;

        private readonly IStackTraceDictionary _stackFrameCache;
        private readonly IStackFrameResolver _stackFrameResolver;
        private readonly IConfiguration _config;

        private bool _shouldLookUpFileInfo;
        private bool _shouldCacheStackTraces;
        private bool _stackTraceKeyCreatorReady;

        public StackTraceCache(IStackTraceKeyCreator stackTraceKeyCreator, IStackTraceDictionary stackFrameCache, IStackFrameResolver stackFrameResolver, IConfiguration config)
        {
            _stackTraceKeyCreator = stackTraceKeyCreator;
            _stackFrameCache = stackFrameCache;
            _stackFrameResolver = stackFrameResolver;
            _config = config;

            // Both settings are read before the listener is attached and before the key creator is
            // started.
            ConfigureLookupFileInfo();
            ConfigureShouldCache();

            Logging.LogVerbose(() => $"StackTraceCache config. ShouldCacheStackTraces:{_shouldCacheStackTraces} ShouldLookUpFileInfo:{_shouldLookUpFileInfo}");

            // Any config change clears the cache, including a change to neither of these keys,
            // because ClearCache runs unconditionally.
            config.ConfigChanged += ConfigOnConfigChanged;

            if (_shouldCacheStackTraces)
            {
                // If the key creator fails to start, caching stays off until a later config change
                // turns it back on.
                _shouldCacheStackTraces = _stackTraceKeyCreatorReady = SetupStackTraceKeyCreator();
            }
        }

        /// <summary>
        /// Initialize stack trace key creator
        /// </summary>
        /// <returns>True if cache should be enabled</returns>
        private bool SetupStackTraceKeyCreator()
        {
            try
            {
                if (!_stackTraceKeyCreator.Init())
                {
                    Logging.LogError($"StackTraceKeyCreator.Init failed: Unsupported .NET CLR version - {Environment.Version}.  Disabling stack trace cache.");
                    return false;
                }
            }
            catch (Exception e)
            {
                Logging.LogError("StackTraceKeyCreator.Init failed with error:{0}. Disabling stack trace cache", e);
                return false;
            }

            return true;
        }

        private void ConfigOnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys == null)
            {
                return;
            }

            if (e.ChangedValueKeys.Contains("assess.stacktraces"))
            {
                ConfigureLookupFileInfo();
                Logging.LogVerbose(()=> $"StackTraceCache ShouldLookUpFileInfo changed to '{_shouldLookUpFileInfo}' from config update");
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
                Logging.LogVerbose(()=> $"StackTraceCache ShouldCacheStackTraces changed to '{_shouldCacheStackTraces}' from config update ");
            }

            // Cached frames were built with the old file-info setting, so they are dropped.
            ClearCache();
        }

        /// <summary>
        ///     <c>true</c> if stack frames should be looked up from assemblies.  This is more expensive, but necessary
        ///     to have line numbers
        /// </summary>
        private void ConfigureLookupFileInfo()
        {
            StackTraceConfiguration c = _config.GetStackTraceConfigurationValue("assess.stacktraces");
            _shouldLookUpFileInfo = c == StackTraceConfiguration.FULL;
        }

        /// <summary>
        ///     <c>true</c> if stack traces should be cached and results. This may use more memory for the cache storage, but also less CPU for repeated
        ///     stack traces
        /// </summary>
        private void ConfigureShouldCache()
        {
            _shouldCacheStackTraces = _config.GetBoolValue("assess.cache.enable_stacktrace_cache");
        }

        public void ClearCache()
        {
            _stackFrameCache.ClearCache();
        }

        /// <summary>
        /// Get stack trace
        /// </summary>
        public string[] GetStackTrace()
        {
            if (_shouldCacheStackTraces)
            {
                // get SOS stack trace
                long cacheKey = _stackTraceKeyCreator.GetHashCodeForCurrentStackTrace();

                // lookup or creates and store frames
                return GetStackTraceWithCacheKey(cacheKey);
            }

            // just do what's normally done
            return _stackFrameResolver.ResolveStackFrames(new StackTrace(1, _shouldLookUpFileInfo));
        }

        /// <summary>
        /// get a stack trace via some specific cache key, not generating a cache key from the current stack trace
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public string[] GetStackTraceWithCacheKey(long cacheKey)
        {
            if (_stackFrameCache.TryGetValue(cacheKey, out string[] frames))
            {
                return frames;
            }

            // The skip count of 1 only leaves out this method, so frames from GetStackTrace on the
            // cached path keep one more frame than on the uncached one.
            var stackTrace = new StackTrace(1, _shouldLookUpFileInfo);
            frames = _stackFrameResolver.ResolveStackFrames(stackTrace);

            try
            {
                // A failed add still returns the frames just resolved; an overflow clears the
                // whole cache instead of stopping the caller.
                _stackFrameCache.TryAdd(cacheKey, frames);
            }
            catch (OverflowException)
            {
                Logging.LogError("OverflowException while adding frames array to stack frame cache. Resetting dictionary.");
                _stackFrameCache.ClearCache();
            }

            return frames;
        }

        /// <summary>
        /// Determine cache key for current stack trace
        /// </summary>
        /// <returns></returns>
        public long GetHashCodeForCurrentStackTrace()
        {
            return _stackTraceKeyCreator.GetHashCodeForCurrentStackTrace();
        }
    }
}
