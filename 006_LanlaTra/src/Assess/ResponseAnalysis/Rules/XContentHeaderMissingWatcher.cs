using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;


namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	/// <summary>
	/// Find X-Content header that is missing in the <see cref="ResponseDefinition"/>.
	/// </summary>
	public static class XContentHeaderMissingWatcher
	{
		private const string XContentTypeOptionsHeader = "x-content-type-options";
		private const string NoSniffValue = "nosniff";

		/// <summary>
		/// Check the <see cref="ResponseDefinition"/> for X-Content-Type header.
		/// </summary>
		/// <param name="response">Is the abstraction of the current response.</param>
		/// <param name="findings">Receives the findings if any are found.</param>
		public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
		{
			if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
			{
				return;
			}

			// Holds the last value seen for the header, so a finding can report a wrong value such
			// as "sniff"; stays empty when the header is absent.
			string xContentValue = string.Empty;
			bool xContentTypeFound = false;

			for (int idx = 0; idx < response.ResponseHeaders.Count; idx++)
			{
				TelrarioHttpHeader header = response.ResponseHeaders[idx];
				if (header.Name.Equals(XContentTypeOptionsHeader, StringComparison.OrdinalIgnoreCase))
				{
					xContentValue = header.Value;

					// The whole value must equal "nosniff", ignoring case; extra tokens or spaces
					// make it fail.
					if (xContentValue.Equals(NoSniffValue, StringComparison.OrdinalIgnoreCase))
					{
						xContentTypeFound = true;
						break;
					}
				}
			}

			if (!xContentTypeFound)
			{
				Logging.LogDebug(() => "SensorFinding [xcontenttype-header-missing] found for: " + response.RequestUrl);

				// Build the Finding Information
				FindingSensors xContentTypeFinding = ResponseAnalyzer.CreateFinding("xcontenttype-header-missing", response);
				xContentTypeFinding.Properties.Add("data", xContentValue);
				findings.Add(xContentTypeFinding);
			}
		}
	}
}
