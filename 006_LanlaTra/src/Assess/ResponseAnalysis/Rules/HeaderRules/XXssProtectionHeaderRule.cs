/*
 * Reports a response whose first X-XSS-Protection header has a value starting with "0", and adds
 * that value as "data". A response without the header, or with no headers, gives no finding. Only
 * the first matching header is checked, so a later copy holding "0" is ignored.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;
using DalteNo.Logs;
using DalteNo.Configurations;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public class XXssProtectionHeaderRule : DisableAwareRule, IHeaderRule
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("XXssProtectionHeaderRule");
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
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                yield break;
            }
            var header = GetXssProtectionHeader(response.ResponseHeaders);
            if (header == null)
            {
                yield break;
            }
            // The prefix test is ordinal, so "0" and "0; mode=block" are reported, while "1;
            // mode=block" is not.
            if (header.Value.StartsWith("0", StringComparison.Ordinal))
            {
                Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
                var issue = new FindingSensors(Name, response.ServerPath, response.ApplicationPath);
                issue.Properties.Add("data", header.Value);
                yield return issue;
            }
        }

        /// <summary>
        /// Returns the first header whose name matches case-insensitively, skipping headers with a
        /// null or empty name, or returns null when none matches.
        /// </summary>
        private static TelrarioHttpHeader GetXssProtectionHeader(List<TelrarioHttpHeader> headers)
        {
            for (var i = 0; i < headers.Count; i++)
            {
                var header = headers[i];
                if (!string.IsNullOrEmpty(header.Name) && header.Name.Equals("x-xss-protection", StringComparison.OrdinalIgnoreCase))
                {
                    return headers[i];
                }
            }
            return null;
        }
    }
}
