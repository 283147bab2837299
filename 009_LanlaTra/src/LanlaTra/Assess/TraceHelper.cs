/*
 * Records a platform name on the current request's activity, as framework, technology and
 * supplemental Platform data, and does nothing when there is no current activity.
 */
using LanlaTra.Sensors.Health;
using LanlaTra.Sensors.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;

namespace LanlaTra.Assess
{
	public static class TraceHelper
	{
		public static void SetPlatform(string platform, IRequestContext requestContext)
		{
			RequestActivity requestActivity = requestContext.Current?.Activity;
			if (requestActivity != null)
			{
				requestActivity.SetFramework(platform);
				requestActivity.AddTechnology(platform);
				// GetOrAdd leaves an existing Platform entry unchanged, so a later call on the
				// same request does not replace it.
				requestActivity.SupplementalData.GetOrAdd(FindingProperties.Platform, _ => platform);
			}
		}
	}
}
