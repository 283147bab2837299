using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules
{
	/// <summary>
	///  This rule examines response for HSTS header.
	///  <note>
	///  This will NOT look for HSTS header on non secure connections.
	///  Meaning no secure connection no HSTS header
	///  </note>
	/// </summary>
	public class HstsHeaderRule : DisableAwareRule, IHeaderRule
	{
		private const string StrictTransportSecurity = "strict-transport-security";
		private const string MaxAgeFlag = "max-age";
		private static readonly ILogger Logger = NLogManager.CreateLogger("HstsHeaderRule");

		public string Name => "hsts-header-missing";
		public bool Enabled => IsEnabled;

		public HstsHeaderRule(IConfiguration config) : base("hsts-header-missing", config)
		{
		}

		public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
		{
			if (!Enabled)
			{
				yield break;
			}

			// A response with no headers at all is not flagged here.
			if (null == response.ResponseHeaders || response.ResponseHeaders.Count <= 0)
			{
				yield break;
			}

			// Based on the specification this header is only needed over secure connections.
			if (!response.IsSecureConnection)
			{
				yield break;
			}

			// maxAge is always set on return and becomes the finding's data, empty when the header
			// is missing or unparsable.
			var isSecure = IsHstsHeaderSecure(response, out var maxAge);
			if (isSecure)
			{
				yield break;
			}

			Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
			var finding = new FindingSensors(Name, response.ServerPath, response.ApplicationPath);
			finding.Properties.Add("data", maxAge);
			yield return finding;
		}

		private bool IsHstsHeaderSecure(ResponseDefinition response, out string maxAge)
		{
			var header = GetHeader(response);

			// does the header exist?
			if (header == null)
			{
				maxAge = string.Empty;
				return false;
			}

			// extract the max age value
			var parsedMaxAge = GetMaxAge(header.Value?.ToLower());
			if (parsedMaxAge == null)
			{
				// malformed header prefers flagging this as a finding.
				maxAge = string.Empty;
				return false;
			}

			maxAge = parsedMaxAge;

			return IsValueSecure(maxAge);
		}

		/// <summary>
		/// Searches collection for the HSTS Header. Returns it or NULL.
		/// </summary>
		/// <param name="response"></param>
		/// <returns></returns>
		private TelrarioHttpHeader GetHeader(ResponseDefinition response)
		{
			// Returns the first matching header; later duplicates are not examined.
			for (var i = 0; i < response.ResponseHeaders.Count; i++)
			{
				var header = response.ResponseHeaders[i];

				if (header.Name.Equals(StrictTransportSecurity, StringComparison.OrdinalIgnoreCase))
				{
					return header;
				}
			}

			return null;
		}

		/// <summary>
		/// Tries to locate the "=XXX" part of the HSTS Header. Example: max-age=1234567890. This method would return a value of 1234567890.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private static string GetMaxAge(string value)
		{
			if (null == value)
			{
				return null;
			}

			// The first occurrence of "max-age" anywhere in the value is used.
			var maxAgeIndex = value.IndexOf(MaxAgeFlag, StringComparison.Ordinal);
			if (maxAgeIndex == -1)
			{
				return null;
			}

			var equalsIndex = value.IndexOf("=", maxAgeIndex, StringComparison.Ordinal);
			if (equalsIndex == -1)
			{
				return null;
			}

			// Example: "max-age=31536000; includesubdomains" gives "31536000"; without a semicolon
			// the rest of the string is taken.
			var start = equalsIndex + 1;
			var semiColonIndex = value.IndexOf(";", equalsIndex, StringComparison.Ordinal);
			if (semiColonIndex != -1)
			{
				return value.Substring(start, semiColonIndex - start);
			}

			return value.Substring(start);
		}

		/// <summary>
		/// Only the exact strings "0" and "-1" and blank values fail; any other text, numeric or
		/// not, passes.
		/// </summary>
		private bool IsValueSecure(string maxAge)
		{
			if (string.IsNullOrWhiteSpace(maxAge))
			{
				return false;
			}

			return maxAge != "-1" && maxAge != "0";
		}
	}
}
