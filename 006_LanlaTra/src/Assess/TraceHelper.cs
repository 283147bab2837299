/*
 * Records a platform name on the current request's activity as its framework, as a technology and
 * as a supplemental Platform entry. It does nothing when there is no current request or activity.
 */
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess
{
    public static class TraceHelper
    {
        public static void SetPlatform(string platform, IRequestContext requestContext)
        {
            var requestActivity = requestContext.Current?.Activity;
            if (requestActivity != null)
            {
                requestActivity.SetFramework(platform);
                requestActivity.AddTechnology(platform);

                requestActivity.SupplementalData.GetOrAdd(
                    FindingProperties.Platform,
                    key => platform);
            }
        }
    }
}
