/*
 * Tags the current request's activity with a platform name by mapping it to a framework value,
 * recording it as a technology and storing it in supplemental data.
 */
using LanlaTra.Model.Http;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;
using System.Security.Principal;

namespace LanlaTra.Assess {
    public static class TraceHelper {

        public static void SetPlatform(string platform, IRequestContext requestContext) {
            RequestActivity activity = requestContext.Current?.Activity;
            // With no current context or activity, nothing is recorded.
            if (activity != null) {
                activity.Framework = AppFrameworkMapper.MapFrameworkNameToType(platform);
                activity.AddTechnology(platform);
                activity.SupplementalData.GetOrAdd(FindingProperties.Platform, platform);
            }
        }
    }
}
