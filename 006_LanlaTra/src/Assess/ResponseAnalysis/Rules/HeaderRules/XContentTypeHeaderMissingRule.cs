/*
 * Reports a response whose X-Content-Type-Options header is missing or holds something other than
 * nosniff, with at most one finding. The "data" property carries the last non-matching value seen,
 * or an empty string when the header is absent. A response with no headers at all is not reported.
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
    public class XContentTypeHeaderMissingRule : DisableAwareRule, IHeaderRule
    {
        private const string XContentTypeOptionsHeader = "x-content-type-options";
        private const string NoSniffValue = "nosniff";
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("XContentTypeHeaderMissingRule");
        public string Name => "xcontenttype-header-missing";
        public bool Enabled => IsEnabled;

        public XContentTypeHeaderMissingRule(IConfiguration config) : base("xcontenttype-header-missing", config)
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

            var data = string.Empty;
            var found = false;
            for (var i = 0; i < response.ResponseHeaders.Count; i++)
            {
                var header = response.ResponseHeaders[i];
                if (header.Name.Equals(XContentTypeOptionsHeader, StringComparison.OrdinalIgnoreCase))
                {
                    data = header.Value;
                    // The comparison is on the whole value, case-insensitive and untrimmed, so
                    // "NoSniff" passes, while "nosniff, nosniff" or " nosniff" is reported.
                    if (data.Equals(NoSniffValue, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        // One nosniff header anywhere in the list ends the check with no finding,
                        // even if other copies of the header hold other values.
                        yield break;
                    }
                }
            }
            if (!found)
            {
                Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
                var finding = new FindingSensors(Name, response.ServerPath, response.ApplicationPath);
                finding.Properties.Add("data", data);
                yield return finding;
            }
        }
    }
}
