using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace LanlaTra 
{    
    /// <summary>
    /// Testing utilities for test the library
    /// </summary>
    public static class TestUtility
    {
        /// <summary>
        /// Adds a source to the testing tracker for testing
        /// </summary>
        public static void AddSource(object value, int overrideTagStart, int overrideTagLength) => LanlaTra.Utilities.TestUtilityInternals.AddSource(value, overrideTagStart, overrideTagLength);

        /// <summary>
        /// Adds a source with tags for testing
        /// </summary>
        public static void AddSourceWithTags(object value, string originSource, string[] sourceTags) => LanlaTra.Utilities.TestUtilityInternals.AddSourceWithTags(value, originSource, sourceTags);

        /// <summary>
        /// Checks for a value in the tracking table for testing
        /// </summary>
        public static bool IsTracked(object obj) => LanlaTra.Utilities.TestUtilityInternals.IsTracked(obj);

        /// <summary>
        /// Checks for a trace tag for testing
        /// </summary>
        public static bool TraceContainsTag(object obj, string tagName, int startIndex, int endIndex) => LanlaTra.Utilities.TestUtilityInternals.TraceContainsTag(obj, tagName, startIndex, endIndex);

        /// <summary>
        /// Gets the top event tags from the trace map
        /// </summary>
        public static List<Tuple<string, int, int>> GetTopEventTagsFromTraceMap(object obj) => LanlaTra.Utilities.TestUtilityInternals.GetTopEventTagsFromTraceMap(obj);

        /// <summary>
        /// Wait for route discovery
        /// </summary>
        public static async Task WaitForRouteDiscovery(string frameworkType)
        {
            // The wrapper awaits the internal task instead of returning it, so an exception thrown
            // while waiting surfaces through this method's own task; the caller must await it to
            // observe completion or failure.
            await LanlaTra.Utilities.TestUtilityInternals.WaitForRouteDiscovery(frameworkType);
        }

        /// <summary>
        /// Was a technology reported?
        /// </summary>
        public static bool WasTechnologyReported(string frameworkType) => LanlaTra.Utilities.TestUtilityInternals.WasTechnologyReported(frameworkType);

        /// <summary>
        /// Was a route discovered?
        /// </summary>
        public static bool WasRouteDiscovered(string signature, string url, string verb) => LanlaTra.Utilities.TestUtilityInternals.WasRouteDiscovered(signature, url, verb);

        /// <summary>
        /// Was a component seen in request processing?
        /// </summary>
        public static bool IsComponentInRequestActivity(string componentType, params object[] expectedValues) => LanlaTra.Utilities.TestUtilityInternals.IsComponentInRequestActivity(componentType, expectedValues);

        /// <summary>
        /// Registers a callback for event values
        /// </summary>
        public static void RegisterEventCallback(Action<IReadOnlyDictionary<string, string>> callback) => LanlaTra.Utilities.TestUtilityInternals.RegisterEventCallback(callback);
    }
}
