using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	/// <summary>
	/// Find a Basic or Digest <see cref="AUTH_HEADER"/> in the <see cref="ResponseDefinition"/>.
	/// </summary>
	public static class HttpAuthWatcher
	{
		private const string AUTH_HEADER = "WWW-Authenticate";
		private const string AUTH_BASIC = "Basic";
		private const string AUTH_DIGEST = "Digest";

		/// <summary>
		/// Checks the <see cref="ResponseDefinition"/> for the <see cref="AUTH_HEADER"/>.
		/// </summary>
		/// <param name="response">Is the abstraction of the current response.</param>
		/// <param name="findings">Receives the findings if any are found.</param>
		public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
		{
			// An empty list needs no check here; the loop simply does nothing.
			if (response.ResponseHeaders == null)
			{
				return;
			}

			// Find Auth Header
			foreach (TelrarioHttpHeader header in response.ResponseHeaders)
			{
				// Evaluate Auth Header
				if (header.Name.Equals(AUTH_HEADER, StringComparison.OrdinalIgnoreCase))
				{
					// Prefix match, case-insensitive; every matching header yields its own
					// finding, so several challenges give several findings.
					if (header.Value.StartsWith(AUTH_BASIC, StringComparison.OrdinalIgnoreCase) ||
						header.Value.StartsWith(AUTH_DIGEST, StringComparison.OrdinalIgnoreCase))
					{
						Logging.LogDebug(() => "SensorFinding [insecure-auth-protocol] found for: " + header.Value);

						// Build the Finding Information.
						FindingSensors authFinding = ResponseAnalyzer.CreateFinding("insecure-auth-protocol", response);
						// The evidence keeps only a 20-character snippet of the header value.
						authFinding.Evidence = AUTH_HEADER + ": " + StringUtil.Snippet(header.Value, 20);
						findings.Add(authFinding);
					}
				}
			}
		}
	}
}
