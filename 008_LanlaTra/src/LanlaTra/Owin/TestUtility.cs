/*
 * Exposes a public static facade in which each method forwards its arguments unchanged to
 * TestUtilityInternals and returns that call's result, so test code depends only on this class's
 * signatures.
 */
using System;
using System.Threading.Tasks;

namespace LanlaTra.Owin
{
    public static class TestUtility
    {
        public static void AddSource(object value, int overrideTagStart, int overrideTagLength)
        {
            TestUtilityInternals.AddSource(value, overrideTagStart, overrideTagLength);
        }

        public static bool IsTracked(object obj)
        {
            return TestUtilityInternals.IsTracked(obj);
        }

        public static bool TraceContainsTag(object obj, string tagName, int startIndex, int endIndex)
        {
            return TestUtilityInternals.TraceContainsTag(obj, tagName, startIndex, endIndex);
        }

        public static string[] GetVulnerabilities()
        {
            return TestUtilityInternals.GetVulnerabilities();
        }

        /// <summary>
        /// Awaits the forwarded task, so any exception from route discovery surfaces when the
        /// caller awaits this method.
        /// </summary>
        public static async Task WaitForRouteDiscovery(string frameworkType)
        {
            await TestUtilityInternals.WaitForRouteDiscovery(frameworkType);
        }

        public static bool WasTechnologyReported(string frameworkType)
        {
            return TestUtilityInternals.WasTechnologyReported(frameworkType);
        }

        /// <summary>
        /// The expected array is passed through as given, with no null or length check here.
        /// </summary>
        public static bool IsComponentInRequestActivity(string componentType, object[] expected)
        {
            return TestUtilityInternals.IsComponentInRequestActivity(componentType, expected);
        }
    }
}
