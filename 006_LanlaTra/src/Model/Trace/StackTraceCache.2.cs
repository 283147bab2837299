using System;
using System.Diagnostics;
using DalteNo;
using DalteNo.Utilities;
using LanlaTra.Sensors;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// A helper class to build a string representation of the current stack trace,
    /// taking advantage of caching to avoid expensive reflection lookups.
    /// </summary>
    public static class StackTraceCache
    {
        /// <summary>
        /// These fields are only usable after Init. Until then _initialized is false and
        /// GetStackTrace returns null.
        /// </summary>
        private static IStackTraceDictionary _stackFrameCache;
        private static StackFrameResolver _stackFrameResolver;
        /// <summary>
        /// Declared volatile so that other threads see the flag become true only after the fields
        /// assigned before it.
        /// </summary>
        private static volatile bool _initialized;
      

        /// <summary>
        /// All calls to get a stack trace use the cache strategy if this is true, otherwise falls
        /// back to getting it from the runtime.
        /// </summary>
        public static bool ShouldCacheStackTraces { get; set; }

        /// <summary>
        /// Determines whether to include filename and line number on
        /// each stack frame item,
        /// </summary>
        public static bool ShouldLookUpFileInfo { get; set; }

        /// <summary>
        /// This throws if Init has not run yet, because _stackFrameCache is still null.
        /// </summary>
        public static void ClearCache()
        {
            _stackFrameCache.ClearCache();
        }

        public static void Init(IStackTraceDictionary stackFrameCache,
            IDataStructureFactory dataStructureFactory,
            bool cacheStackTraces, bool lookupFileInfo)
        {
            _stackFrameCache = stackFrameCache;
            _stackFrameResolver = new StackFrameResolver(dataStructureFactory);
            ShouldCacheStackTraces = cacheStackTraces;
            ShouldLookUpFileInfo = lookupFileInfo;

            Logging.LogVerbose("StackTraceCache config. ShouldCacheStackTraces:{0} ShouldLookUpFileInfo:{1}",
                ShouldCacheStackTraces, ShouldLookUpFileInfo);

            // When key creation cannot be set up on this runtime, caching is switched off and
            // every later call builds a full StackTrace instead.
            if (ShouldCacheStackTraces)
            {
                try
                {
                    if (!StackTraceKeyCreator.Init())
                    {
                        Logging.LogError($"StackTraceKeyCreator.Init failed: Unsupported .NET version - {Environment.Version}.  Disabling stack trace cache.");
                        ShouldCacheStackTraces = false;
                    }
                }
                catch (Exception e)
                {
                    Logging.LogError("StackTraceKeyCreator.Init failed with error:{0}. Disabling stack trace cache", e);
                    ShouldCacheStackTraces = false;
                }
            }

            // Set last, so the getters never see a half-configured state.
            _initialized = true;
        }

        /// <summary>
        /// Returns an array of strings, each representing a stack frame.
        /// </summary>
        [Obsolete("StackTraceCache should be refactored to not be instanced and provided by DI.")]
        public static string[] GetStackTrace()
        {
            if (!_initialized)
            {
                return null;
            }

            if (ShouldCacheStackTraces)
            {
                // The key covers only the call path and never the frame strings, so two different
                // stacks whose keys collide share one cached entry.
                var key = StackTraceKeyCreator.GetHashCodeForCurrentStackTrace();
                return GetStackTraceWithCacheKey(key);
            }
            // Skipping one frame leaves this method out. ResolveStackFrames then drops the next
            // frame too, when more than one remains.
            return _stackFrameResolver.ResolveStackFrames(new StackTrace(1, ShouldLookUpFileInfo));
        }

        /// <summary>
        /// Largely for testing!
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        [Obsolete("StackTraceCache should be refactored to not be instanced and provided by DI.")]
        public static string[] GetStackTraceWithCacheKey(long cacheKey)
        {
            if (!_initialized)
            {
                return null;
            }
            string[] stackFrames;
            // On a hit, the caller gets the same cached array object back, so it must not modify
            // that array.
            if (_stackFrameCache.TryGetValue(cacheKey, out stackFrames))
            {
                return stackFrames;
            }

            var stackTrace = new StackTrace(1, ShouldLookUpFileInfo);
            stackFrames = _stackFrameResolver.ResolveStackFrames(stackTrace);

            try
            {  
                // If two threads miss at the same time, both resolve the stack and only one result
                // is stored. Either result is returned.
                _stackFrameCache.TryAdd(cacheKey, stackFrames);
            }
            catch (OverflowException)
            {
                // This apparently can happen in some strange cases.  Track it and flush the cache.
                Logging.LogError("OverflowException while adding frames array to stack frame cache. Resetting dictionary.");
                // The cache is cleared so a corrupted dictionary does not persist. The frames
                // resolved here are still returned.
                _stackFrameCache.ClearCache();
            }
            
            return stackFrames;
        }
    }
}
