/*
 * Flags a response as missing clickjacking protection when its file type is not exempt and no
 * X-Frame-Options header carries "deny" or "sameorigin". CheckResponse hands the header search to
 * CheckFrameBreaking, which returns the first qualifying header or null. Only a null result on a
 * non-exempt response adds a "clickjacking-control-missing" finding to the results list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	public static class ClickjackingWatcher
	{
		private static readonly string[] DesiredValues = { "deny", "sameorigin" };

		private const string RFrameOptions = "x-frame-options";

		public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results)
		{
			if (!response.IsFileTypeSafeAgainstParamPollAndClickjacking && CheckFrameBreaking(response.ResponseHeaders) == null)
			{
				Logging.LogDebug(() => $"SensorFinding [clickjacking-control-missing] found for: {response?.RequestUrl}");
				var result = ResponseAnalyzer.CreateFinding("clickjacking-control-missing", response);
				results.Add(result);
			}
		}

		public static TelrarioHttpHeader CheckFrameBreaking(List<TelrarioHttpHeader> headers)
		{
			if(headers != null)
			{
				foreach (var header in headers)
				{
					if (header.Name.Equals(RFrameOptions, StringComparison.OrdinalIgnoreCase))
					{
						// The header value is split on commas, and any one part equal to a desired
						// value, ignoring case, is enough. A value such as "allow-from x" on its
						// own therefore does not count.
						var splitHeaderValues = StringSplitUtil.Split(header.Value, StringSplitUtil.CommaSeparator);
						foreach (var value in splitHeaderValues)
						{
							foreach (var desiredValue in DesiredValues)
							{
								if (value.Equals(desiredValue, StringComparison.OrdinalIgnoreCase))
								{
									return header;
								}
							}
						}
					}
				}
			}

			return null;
		}
	}
}
