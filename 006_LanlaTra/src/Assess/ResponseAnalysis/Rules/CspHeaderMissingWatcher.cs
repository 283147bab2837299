using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	/// <summary>
	/// Find CSP missing headers in the <see cref="ResponseDefinition"/>.
	/// </summary>
	public static class CspHeaderMissingWatcher
	{
		/// <summary>
		/// Checks CSP for best practice configuration instructions.
		/// </summary>
		/// <param name="response">Is the abstraction of the current response.</param>
		/// <param name="findings">Receives the findings if any are found.</param>
		public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
		{
			if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
			{
				return;
			}

			// Get CSP header value
			string cspValue = CspHeaderUtil.GetCspHeaderValue(response);
			// Null is the only "missing" case; an empty header value still counts as present and
			// is left to the insecure check.
			if (cspValue == null)
			{
				Logging.LogDebug(() => "SensorFinding [csp-header-missing] found for: " + response.RequestUrl);

				// Build the Finding Information
				FindingSensors cspFinding = ResponseAnalyzer.CreateFinding("csp-header-missing", response);
				// The data property is always added, even empty, so consumers can read it without
				// a presence test.
				cspFinding.Properties.Add("data", String.Empty);

				findings.Add(cspFinding);
			}
		}
	}
}
