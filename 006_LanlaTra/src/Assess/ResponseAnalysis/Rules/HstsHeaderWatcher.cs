using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;


namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	/// <summary>
	/// Find HSTS headers that are missing or insecure in the <see cref="ResponseDefinition"/>.
	/// </summary>
	public static class HstsHeaderWatcher
	{
		private const string STS = "strict-transport-security";
		private const string MAX_AGE_FLAG = "max-age";
		private const int NOT_FOUND_INDEX = -1;
		private const string SEMI_COLON = ";";
		private const string NOT_FOUND = "-1";
		private const string ZERO = "0";

		/// <summary>
		/// Check the <see cref="ResponseDefinition"/> for HSTS headers.
		/// </summary>
		/// <param name="response">Is the abstraction of the current response.</param>
		/// <param name="findings">Receives the findings if any are found.</param>
		public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
		{
			if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
			{
				return;
			}

			// If we don't have HTTPS there is no reason to check for STS.
			if (!response.IsSecureConnection)
			{
				return;
			}

			bool seenMaxAge = false;
			string maxAge = "";
			bool safeStsFound = false;

			// Find STS by checking start of name
			for (int idx = 0; idx < response.ResponseHeaders.Count; idx++)
			{
				TelrarioHttpHeader header = response.ResponseHeaders[idx];

				if (header.Name.Equals(STS, StringComparison.OrdinalIgnoreCase))
				{
					string value = header.Value.ToLower(); // normalize to lower
					int index = value.IndexOf(MAX_AGE_FLAG, StringComparison.Ordinal);
					if (index != NOT_FOUND_INDEX) // found max age
					{
						seenMaxAge = true;
						// Searches for "=" from the max-age position, so an "=" earlier in the
						// value is skipped.
						int equal = value.IndexOf("=", index, StringComparison.Ordinal);
						if (equal != NOT_FOUND_INDEX)
						{
							int semiColon = value.IndexOf(SEMI_COLON, equal, StringComparison.Ordinal);
							if (semiColon != NOT_FOUND_INDEX)
							{
								// Converts the semicolon position into a length. Example:
								// "max-age=300;" with "=" at 7 and ";" at 11 gives length 3, so
								// the value is "300".
								semiColon = semiColon - equal - 1;
								maxAge = value.Substring(equal + 1, semiColon);
							}
							else
							{
								maxAge = value.Substring(equal + 1);
							}
						}
						else // possible ambiguous case where it shouldn't come up in most browsers
						{
							maxAge = NOT_FOUND; // -1
						}
					}

					safeStsFound = IsSafe(seenMaxAge, maxAge);

					// Only the first strict-transport-security header is judged; later duplicates
					// are ignored.
					break;
				}
			}

			// Reached with safeStsFound false both when the header is absent and when max-age is
			// missing, unparseable or "0"; maxAge stays "" in the absent case.
			if (!safeStsFound)
			{
				Logging.LogDebug(() => "SensorFinding [hsts-header-missing] found for: " + response.RequestUrl);

				FindingSensors cspFinding = ResponseAnalyzer.CreateFinding("hsts-header-missing", response);
				cspFinding.Properties.Add("data", maxAge);

				findings.Add(cspFinding);
			}
		}

		private static bool IsSafe(bool seenMaxAge, string maxAge)
		{
			// Only "-1" and an exact "0" are rejected; any other text, including " 0" or "00",
			// passes.
			return seenMaxAge && maxAge != NOT_FOUND && maxAge != ZERO;
		}
	}
}
