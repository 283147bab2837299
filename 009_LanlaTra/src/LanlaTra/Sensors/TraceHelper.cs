/*
 * Tags the current request activity with a platform name, as its framework, a technology and a
 * supplemental Platform value; does nothing without an activity.
 */
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors
{
    public static class TraceHelper
    {
        public static void SetPlatform(string platform, IRequestContext requestContext)
        {
            RequestActivity activity = requestContext.Current?.Activity;
            activity?.SetFramework(platform);
            activity?.AddTechnology(platform);
            // GetOrAdd keeps any Platform value already stored.
            activity?.SupplementalData.GetOrAdd(FindingProperties.Platform, (rz) => platform);
        }
    }
}
