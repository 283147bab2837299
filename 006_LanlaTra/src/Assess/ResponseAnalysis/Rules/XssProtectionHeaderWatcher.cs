using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	/// <summary>
	/// Find Disabled X-XSS protection header in the <see cref="ResponseDefinition"/>.
	/// </summary>
	public static class XssProtectionHeaderWatcher
	{
		private const string XSS_HEADER = "x-xss-protection";
		private const string DISABLED_FLAG = "0";

		/// <summary>
		/// Checks the <see cref="ResponseDefinition"/> for XSS Protection <see cref="DISABLED_FLAG"/>.
		/// </summary>
		/// <param name="response">Is the abstraction of the current response.</param>
		/// <param name="findings">Receives the findings if any are found.</param>
		public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
		{
			if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
			{
				return;
			}

			/*
			Possibilities:
			[] X-XSS-Protection: disabled // no headers sent most likely be caught by missing headers watcher
			[] X-XSS-Protection: enabled // no finding
			[] X-XSS-Protection: enabled; mode=block // no finding
			[] X-XSS-Protection: enabled; mode=block; report=YOUR_URL_HERE che // no finding
			*/

			TelrarioHttpHeader xssProtectionHeader = GetXssProtectionHeader(response.ResponseHeaders);
			// An absent header gives no finding here.
			if (xssProtectionHeader == null)
			{
				return;
			}

			// If we have "0" then we have a finding.
			if (xssProtectionHeader.Value.StartsWith(DISABLED_FLAG, System.StringComparison.Ordinal))
			{
				Logging.LogDebug(() => "SensorFinding [xxssprotection-header-disabled] found for: " + response.RequestUrl);

				// Build the Finding Information
				FindingSensors xssProtectionFinding = ResponseAnalyzer.CreateFinding("xxssprotection-header-disabled", response);
				xssProtectionFinding.Properties.Add("data", xssProtectionHeader.Value);

				findings.Add(xssProtectionFinding);
			}
		}

		private static TelrarioHttpHeader GetXssProtectionHeader(List<TelrarioHttpHeader> headers)
		{
			for (int idx = 0; idx < headers.Count; idx++)
			{
				TelrarioHttpHeader ithHeader = headers[idx];
				// Empty names are skipped; only the first matching header is used.
				if (!string.IsNullOrEmpty(ithHeader.Name) && ithHeader.Name.Equals(XSS_HEADER, System.StringComparison.OrdinalIgnoreCase))
				{
					return headers[idx];
				}
			}
			return null;
		}
	}
}
