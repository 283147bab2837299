#if !NETSTANDARD_AGENT
using DalteNo.Configurations;
using System;
namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// This class is a wrapper around StackTraceKeyCreator and StackFrameResolver to deal
    /// with caching stacktrace.  It updates when configs change and will fall back to
    /// no caching if stuff fails
    /// </summary>
    public class StackTraceCache : IStackTraceCache
    {
        private readonly IStackTraceKeyCreator _stackTraceKeyCreator;
        private readonly IStackTraceDictionary _stackFrameCache;
        private readonly IStackFrameResolver _stackFrameResolver;
        private readonly Common.Configurations.IConfiguration _config;
        private bool _shouldLookUpFileInfo;
        private bool _shouldCacheStackTraces;
        private bool _stackTraceKeyCreatorReady;

        public StackTraceCache(IStackTraceKeyCreator stackTraceKeyCreator, IStackTraceDictionary stackFrameCache,
            IStackFrameResolver stackFrameResolver, Common.Configurations.IConfiguration config)
        {
            _stackTraceKeyCreator = stackTraceKeyCreator;
            _stackFrameCache = stackFrameCache;
            _stackFrameResolver = stackFrameResolver;
            _config = config;

            // setup initial defaults
            SetFileResolutionConfigValue();
            SetCacheResolutionConfigValue();
            Common.Logs.Logging.LogVerbose(ConfigStateDebugString);

            config.ConfigChanged += ConfigChanged;

            if (!_shouldCacheStackTraces)
                return;

            // failure to init will turn off all stack trace stuff
            _shouldCacheStackTraces = _stackTraceKeyCreatorReady = InitStackTraceKeyCreator();
        }

        private bool InitStackTraceKeyCreator()
        {
            try
            {
                // init will fail on a too low dotnet version
                if (!_stackTraceKeyCreator.Init())
                {
                    Common.Logs.Logging.LogError($"StackTraceKeyCreator.Init failed: Unsupported .NET CLR version - {Environment.Version}.  Disabling stack trace cache.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Common.Logs.Logging.LogError("StackTraceKeyCreator.Init failed with error:{0}. Disabling stack trace cache", ex);
                return false;
            }

            return true;
        }

        private void ConfigChanged(object sender, Common.Configurations.ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys == null)
                return;

            // if lookups are disabled, then change it when configured
            if (e.ChangedValueKeys.Contains("assess.stacktraces"))
            {
                SetFileResolutionConfigValue();
                Common.Logs.Logging.LogVerbose(StackTraceLookupChangedString);
            }

            // if cache is disabled, then change it when configured
            if (e.ChangedValueKeys.Contains("assess.cache.enable_stacktrace_cache"))
            {
                SetCacheResolutionConfigValue();
                // the key creator is started on the first enable if it has not started yet
                if (_shouldCacheStackTraces && !_stackTraceKeyCreatorReady)
                    _shouldCacheStackTraces = _stackTraceKeyCreatorReady = InitStackTraceKeyCreator();
                Common.Logs.Logging.LogVerbose(StackTraceCacheChangedString);
            }

            ClearCache();  
        }

        private void SetFileResolutionConfigValue()
        {
            var configValue = _config.GetStackTraceConfigurationValue("assess.stacktraces");
            _shouldLookUpFileInfo = configValue == DalteNo.Configurations.Enums.StackTraceConfiguration.All;
        }

        private void SetCacheResolutionConfigValue()
        {
            _shouldCacheStackTraces = _config.GetBoolValue("assess.cache.enable_stacktrace_cache");
        }

        public void ClearCache()
        {
            _stackFrameCache.ClearCache();
        }

        /// <summary>
        /// Gets a string array of class and method names, joined together in some way that is unqiue.
        /// </summary>
        public string[] GetStackTrace()
        {
            // cache is disabled
            if (!_shouldCacheStackTraces)
                return _stackFrameResolver.ResolveStackFrames(new System.Diagnostics.StackTrace(1, _shouldLookUpFileInfo));

            // gets stack trace hash cache key and looks up in cache
            long cacheKey = _stackTraceKeyCreator.GetHashCodeForCurrentStackTrace();
            return GetStackTraceWithCacheKey(cacheKey);
        }

        /// <summary>
        /// gets the stack trace from a cache key - may or may not be the true key for the current
        /// stack trace. Mostly used for testing/performance.
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public string[] GetStackTraceWithCacheKey(long cacheKey)
        {
            // Try get with hashcode key
            if (_stackFrameCache.TryGetValue(cacheKey, out string[] stackTraceStringArray))
                return stackTraceStringArray;

            // Current stacktrace lines resolved to a string[]
            var st = new System.Diagnostics.StackTrace(1, _shouldLookUpFileInfo);
            stackTraceStringArray = _stackFrameResolver.ResolveStackFrames(st);

            // lets try cache the result since we don't have it cached yet.
            try
            {
                _stackFrameCache.TryAdd(cacheKey, stackTraceStringArray); 
            }
            catch (OverflowException)
            {
                Common.Logs.Logging.LogError("OverflowException while adding frames array to stack frame cache. Resetting dictionary.");

                // Something really wrong with hash result, reset cache
                _stackFrameCache.ClearCache();
            }

            return stackTraceStringArray;
        }

        public long GetHashCodeForCurrentStackTrace()
        {
            return _stackTraceKeyCreator.GetHashCodeForCurrentStackTrace();
        }

        string ConfigStateDebugString() => $"StackTraceCache config. " +
                $"ShouldCacheStackTraces:{_shouldCacheStackTraces} " +
                $"ShouldLookUpFileInfo:{_shouldLookUpFileInfo}";
        string StackTraceLookupChangedString() => $"StackTraceCache ShouldLookUpFileInfo changed to " +
                $"'{_shouldLookUpFileInfo}' from config update";
        string StackTraceCacheChangedString() => $"StackTraceCache ShouldCacheStackTraces changed to " +
                $"'{_shouldCacheStackTraces}' from config update ";
    }
}
#endif
