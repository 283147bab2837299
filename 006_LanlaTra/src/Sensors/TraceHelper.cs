/*
 * Records the platform name on the current request's activity as its framework, as a technology
 * and as supplemental data, keeping any platform value already stored. When there is no current
 * request, nothing happens.
 */
using LanlaTra.Model;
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
			activity?.SupplementalData.GetOrAdd(FindingProperties.Platform, _ => platform);
		}
	}
}
