/*
 * Finds the Content-Security-Policy value of a response by scanning its headers in order for any
 * of three names, compared without regard to case.
 */
using System;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Utilities
{
	/// <summary>
	/// Contains helper functions to deal with Content-Security-Policy headers
	/// </summary>
	public static class CspHeaderUtil
	{
		private const string CSP_HEADER_1 = "content-security-policy";
		private const string CSP_HEADER_2 = "x-content-security-policy";
		private const string CSP_HEADER_3 = "x-webkit-csp"; // web-kit based browsers - not covered in the spec

		public static string GetCspHeaderValue(ResponseDefinition response)
		{
			for (int i = 0; i < response.ResponseHeaders.Count; i++)
			{
				TelrarioHttpHeader header = response.ResponseHeaders[i];
				if (header.Name.Equals(CSP_HEADER_1, StringComparison.OrdinalIgnoreCase) ||
					header.Name.Equals(CSP_HEADER_2, StringComparison.OrdinalIgnoreCase) ||
					header.Name.Equals(CSP_HEADER_3, StringComparison.OrdinalIgnoreCase))
				{
					// The first matching header wins, so a later duplicate or alternate CSP header
					// is ignored; null is returned when none match.
					return header.Value;
				}
			}

			return null;
		}
	}
}
