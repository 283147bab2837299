using LanlaTra.Sensors.Model;
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Findings;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    /// <inheritdoc />
    public class HstsHeaderRule : DisableAwareRule, IHeaderRule
    {
        /// <summary>
        /// Header that must be present in response
        /// </summary>
        private const string StrictTransportSecurity = "strict-transport-security";

        /// <summary>
        /// Maximum time in seconds that a request should always use TLS connection
        /// </summary>
        private const string MaxAgeFlag = "max-age";

        /// <summary>
        /// Logger for HstsHeaderRule
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(HstsHeaderRule));

        /// <inheritdoc />
        public string Name => "hsts-header-missing";

        /// <inheritdoc />
        public bool Enabled => IsEnabled;

        /// <inheritdoc />
        /// <param name="config">Telrario configurations</param>
        public HstsHeaderRule(IConfiguration config) : base("hsts-header-missing", config)
        {
        }

        /// <summary>
        /// Evaluate the rule
        /// </summary>
        /// <param name="response">defined response</param>
        /// <returns>Findings</returns>
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
        {
            // Any one of these conditions skips the rule with no finding. The secure-header check
            // runs last, so a finding is raised only for a non-empty header list on a secure
            // connection. If the header is missing or unparsable, data is an empty string.
            if (!Enabled
                || response.ResponseHeaders == null
                || response.ResponseHeaders.Count == 0
                || !response.IsSecureConnection
                || IsHstsHeaderSecure(response, out var data))
            {
                yield break;
            }

            // The lambda defers building the message until debug logging is enabled.
            Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");

            var sensorFinding = new FindingSensors(Name);
            // The recorded data is the raw max-age text, for example " 0" or "abc", or empty when
            // no value was found.
            sensorFinding.Properties.Add(FindingProperties.Data, data);
            yield return sensorFinding;
        }

        /// <summary>
        /// Is HSTS Header Secure
        /// Ensure secure connections are valid
        /// </summary>
        /// <param name="response">Response sent</param>
        /// <param name="maxAge">Amount of time for strict-transport-security max-age value</param>
        /// <returns>Is HSTS Header Secure</returns>
        private bool IsHstsHeaderSecure(ResponseDefinition response, out string maxAge)
        {
            // Only the first Strict-Transport-Security header is examined; later duplicates are
            // ignored.
            var stsHeader = GetHeader(response);

            // The loop body always returns or breaks on its first pass, so it runs exactly once.
            while (true)
            {
                if (stsHeader == null)
                {
                    maxAge = String.Empty;
                    return false;
                }

                // The value is lowercased so the ordinal search for "max-age" also matches
                // "Max-Age".
                var value = stsHeader.Value?.ToLower();

                var parsedMaxAge = GetMaxAge(value);

                if (parsedMaxAge == null)
                {
                    maxAge = String.Empty;
                    return false;
                }

                maxAge = parsedMaxAge;
                break;
            }

            // A header that parses is still judged insecure when its value is blank, "-1" or "0".
            return IsValueSecure(maxAge);
        }

        /// <summary>
        /// Get the Strict-Transport-Security header
        /// </summary>
        /// <param name="response">response to get header</param>
        /// <returns>A header</returns>
        private TelrarioHttpHeader GetHeader(ResponseDefinition response)
        {
            for (var index = 0; index < response.ResponseHeaders.Count; index++)
            {
                var header = response.ResponseHeaders[index];

                if (StrictTransportSecurity.Equals(header.Name, StringComparison.OrdinalIgnoreCase) == false)
                {
                    continue;
                }

                return header;
            }

            return null;
        }

        /// <summary>
        /// Get the max age value from the string
        /// </summary>
        /// <param name="value">string value to attempt to get max age</param>
        /// <returns>Max age value</returns>
        private static string GetMaxAge(string value)
        {
            if (value == null)
            {
                return null;
            }

            // This is a plain substring search, so "max-age" inside another directive name also
            // matches.
            var maxAgeFlagStart = value.IndexOf(MaxAgeFlag, StringComparison.Ordinal);

            if (maxAgeFlagStart == -1)
            {
                return null;
            }

            // The search for '=' starts at the flag, so an '=' in an earlier directive is not
            // used.
            var equalsIndex = value.IndexOf("=", maxAgeFlagStart, StringComparison.Ordinal);

            if (equalsIndex == -1)
            {
                return null;
            }

            var maxAgeValueIndex = equalsIndex + 1;
            int indexOfMaxAgeSplit = -1;

            while (true)
            {
                // The search for ';' starts at the '=', so it finds the end of the max-age
                // directive. For "max-age=300; includesubdomains" it yields "300".
                indexOfMaxAgeSplit = value.IndexOf(";", equalsIndex, StringComparison.Ordinal);

                if (indexOfMaxAgeSplit != -1)
                {
                    return value.Substring(maxAgeValueIndex, indexOfMaxAgeSplit - maxAgeValueIndex);
                }

                // When no ';' follows, the rest of the string is the value, and it is not trimmed.
                // "max-age=0 " gives "0 ", which is not equal to "0".
                return value.Substring(maxAgeValueIndex);
            }
        }

        /// <summary>
        /// Is Maximum Age Secure
        /// An empty value, -1 and 0 are not secure.
        /// </summary>
        /// <param name="maxAge">Max Age Value</param>
        /// <returns>Is this a secure value</returns>
        private bool IsValueSecure(string maxAge)
        {
            // An empty or whitespace-only value counts as insecure, for example "max-age=;".
            if (String.IsNullOrWhiteSpace(maxAge))
            {
                return false;
            }

            // Only the exact strings "-1" and "0" are rejected. "00", "+0" or non-numeric text
            // pass as secure.
            return maxAge != "-1" && maxAge != "0";
        }
    }
}
