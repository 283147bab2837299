/*
 * Decides whether an assess event's input origin is fully identified. Named kinds need a source
 * name, an unknown origin never counts, and any other type counts.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.Utilities
{
	public static class AssessEventUtil
	{
		public static bool IsCompleteSource(AssessEvent evt)
		{
			switch (evt.InputOriginSourceType)
			{
				case InputOriginSourceType.COOKIE:
				case InputOriginSourceType.COOKIE_KEY:
				case InputOriginSourceType.HEADER:
				case InputOriginSourceType.HEADER_KEY:
				case InputOriginSourceType.PARAMETER:
				case InputOriginSourceType.PARAMETER_KEY:
				case InputOriginSourceType.SERVER_VARIABLE:
					// For example, a HEADER event whose name is null or empty returns false.
					return !string.IsNullOrEmpty(evt.InputOriginSourceName);
				case InputOriginSourceType.UNKNOWN:
					return false;
				default:
					return true;
			}
		}
	}
}
