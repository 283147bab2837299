#region

using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.Model.Trace;
using NLog;

#endregion

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
	/// <summary>
	/// Flags responses that explicitly turn the browser's XSS filter off; a missing header produces
	/// no finding.
	/// </summary>
	public static class XxssProtectionHeaderWatcher
	{
		private const string HEADER_NAME = "x-xss-protection";

		/// <summary>
		/// Analyzes the connection.
		/// Checks if the X-XSS-Protection header is disabled.
		/// </summary>
		public static void CheckResponse(ResponseDefinition response, List <FindingSensors> findings)
		{
			/* sample headers
			* Cache-Control: no-cache,no-store
			* Content-Type: text/html; charset=UTF-8
			* Date: Fri,08 May 2015 06:25:25 GMT
			* Expires: -1
			* Pragma: no-cache
			* Server: Apache
			* X-UA-Compatible: IE=edge
			* X-XSS-Protection: 0
			*/
			if (response.ResponseHeaders == null || response.ResponseHeaders.Count <= 0)
			{
				return;
			}

			// At most one finding per response, even if the header appears several times.
			bool findX = false;
			foreach (TelrarioHttpHeader header in response.ResponseHeaders)
			{
				//the http headers are case insensitive by definition so let's ignore case and just do the check once
				if (header.Name.Equals(HEADER_NAME, StringComparison.OrdinalIgnoreCase) && 
					header.Value.StartsWith("0"))
				{
					//we are looking for responses that explicitly turn the X-XSS-Protection filter off
					findX = true;
					break;
				}
			}

			if (findX)
			{
				Logging.LogDebug(() => $"SensorFinding [xxssprotection-header-disabled] found for: {response.RequestUrl}");

				// We have a disabled XSS filter; add this as a new finding
				FindingSensors newFinding = ResponseAnalyzer.CreateFinding("xxssprotection-header-disabled", response);
				// The caller owns the findings list; this method only appends to it.
				findings.Add(newFinding);
			}
		}
	}
}
