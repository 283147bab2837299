/*
 * Looks up a response's Content-Security-Policy value, accepting the standard header name and two
 * prefixed variants.
 */
using DalteNo.SensorsMessages;

namespace LanlaTra.Sensors.Utilities
{
	public static class CspHeaderUtil
	{
		private const string CSP_HEADER_1 = "content-security-policy";
		private const string CSP_HEADER_2 = "x-content-security-policy";
		private const string CSP_HEADER_3 = "x-webkit-csp";

		/// <summary>
		/// Returns the value of the first header, in response order, whose name matches any of the
		/// three names case-insensitively; returns null if none does.
		/// </summary>
		public static string GetCspHeaderValue(ResponseDefinition response)
		{
			for (int i = 0; i < response.ResponseHeaders.Count; i++)
			{
				var h = response.ResponseHeaders[i];
				if (h.Name.Equals(CSP_HEADER_1, System.StringComparison.OrdinalIgnoreCase))
				{
					return h.Value;
				}
				if (h.Name.Equals(CSP_HEADER_2, System.StringComparison.OrdinalIgnoreCase))
				{
					return h.Value;
				}
				if (h.Name.Equals(CSP_HEADER_3, System.StringComparison.OrdinalIgnoreCase))
				{
					return h.Value;
				}
			}
			return null;
		}
	}
}
