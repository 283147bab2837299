using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.Utilities
{
	public static class AssessEventUtil
	{
		/// <summary>
		/// Test if a source is complete or lacking important data.
		/// For example, Express sources such as Cookies can miss the source name
		/// </summary>
		public static bool IsCompleteSource(AssessEvent evt)
		{
			// For these input types a finding is complete only when the source name is known.
			switch (evt.InputOriginSourceType)
			{
				case InputOriginSourceType.Cookie:
				case InputOriginSourceType.Header:
				case InputOriginSourceType.Body:
				case InputOriginSourceType.HeaderReferer:
				case InputOriginSourceType.QueryString:
				case InputOriginSourceType.CustomHeader:
				case InputOriginSourceType.XmlBody:
					return !string.IsNullOrEmpty(evt.InputOriginSourceName);

				// Unknown origins are never complete; all other types need no name.
				case InputOriginSourceType.Unknown:
					return false;

				default:
					return true;
			}
		}
	}
}
