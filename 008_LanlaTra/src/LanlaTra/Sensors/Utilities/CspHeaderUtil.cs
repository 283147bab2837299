/*
 * Finds the value of the first Content Security Policy header in a response, checking the standard
 * header name and two prefixed variants.
 */
using System;
using LanlaTra.Model;

namespace LanlaTra.Sensors.Utilities
{
	public static class CspHeaderUtil
	{
		private const string CspHeader1 = "content-security-policy";
		private const string CspHeader2 = "x-content-security-policy";
		private const string CspHeader3 = "x-webkit-csp";

		public static string? GetCspHeaderValue(ResponseDefinition response)
		{
			for(var i = 0; i < response.ResponseHeaders.Count; i++)
			{
				var header = response.ResponseHeaders[i];

				// Case is ignored, so "Content-Security-Policy" matches. The headers are scanned
				// in list order and the first match wins, whichever of the three names it uses.
				if (header.Name.Equals(CspHeader1, StringComparison.OrdinalIgnoreCase) ||
					header.Name.Equals(CspHeader2, StringComparison.OrdinalIgnoreCase) ||
					header.Name.Equals(CspHeader3, StringComparison.OrdinalIgnoreCase))
				{
					return header.Value;
				}
			}

			// Null means no matching header was found, including when the header list is empty.
			return null;
		}
	}
}
