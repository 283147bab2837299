/*
 * Reports a finding when a response carries an X-XSS-Protection header whose value starts with
 * "0", attaching that value as the finding's data. It yields nothing when the rule is disabled,
 * the response has no headers, or the header is absent, and only the first matching header is
 * examined.
 */
using LanlaTra.Sensors.Model;
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Findings;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public class XXssProtectionHeaderRule : DisableAwareRule, IHeaderRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XXssProtectionHeaderRule));

        public string Name => "xxssprotection-header-disabled";

        public bool Enabled => IsEnabled;

        public XXssProtectionHeaderRule(IConfiguration config) : base("xxssprotection-header-disabled", config)
        {
        }

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
        {
            if (!Enabled)
            {
                yield break;
            }

            // response itself must not be null; only a missing or empty header list is tolerated.
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                yield break;
            }

            var xssProtectionHeader = GetXssProtectionHeader(response.ResponseHeaders);

            if (xssProtectionHeader == null)
            {
                yield break;
            }

            // Ordinal prefix test, so "0" and "0; mode=block" both match while " 0" with a leading
            // space does not.
            if (xssProtectionHeader.Value.StartsWith("0", StringComparison.Ordinal))
            {
                Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");

                yield return new FindingSensors(Name)
                {
                    Properties = { { FindingProperties.Data, xssProtectionHeader.Value } }
                };
            }
        }

        /// <summary>
        /// Header names are matched ignoring case; headers with null or empty names are skipped
        /// rather than compared.
        /// </summary>
        private static TelrarioHttpHeader GetXssProtectionHeader(List<TelrarioHttpHeader> headers)
        {
            for (var i = 0; i < headers.Count; i++)
            {
                var header = headers[i];
                if (string.IsNullOrEmpty(header.Name))
                {
                    continue;
                }
                if (header.Name.Equals("x-xss-protection", StringComparison.OrdinalIgnoreCase))
                {
                    return headers[i];
                }
            }
            return null;
        }
    }
}
