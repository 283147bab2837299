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
    /// <summary>
    /// Most browsers obey the Content-Type header, but will attempt to handle the data contrary to the header
    /// if they believe the Content-Type to be incorrectly set. Setting the X-Content-Type-Options header to
    /// 'nosniff' instructs the browser to obey the Content-Type header.
    /// </summary>
    public class XContentTypeHeaderMissingRule : DisableAwareRule, IHeaderRule
    {
        /// <summary>
        /// The response header
        /// </summary>
        private const string XContentTypeOptionsHeader = "x-content-type-options";

        /// <summary>
        /// X-Content-Type-Options value that must be present in response
        /// </summary>
        private const string NoSniffValue = "nosniff";

        /// <summary>
        /// Logger for XContentTypeHeaderMissingRule
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(XContentTypeHeaderMissingRule));

        /// <inheritdoc />
        public string Name => "xcontenttype-header-missing";

        /// <inheritdoc />
        public bool Enabled => IsEnabled;

        /// <param name="config">configurations</param>
        public XContentTypeHeaderMissingRule(IConfiguration config)
            : base("xcontenttype-header-missing", config)
        {
        }

        /// <summary>
        /// Evaluate the rule
        /// </summary>
        /// <param name="response">defined response</param>
        /// <returns>Findings</returns>
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
        {
            // A response with no headers yields no finding at all, even though nosniff is then
            // absent too.
            if (!Enabled
                || response.ResponseHeaders == null
                || response.ResponseHeaders.Count == 0)
            {
                yield break;
            }

            // data keeps the value of the last X-Content-Type-Options header seen. It stays empty
            // when the header never appears.
            var hasHeader = false;
            var data = String.Empty;

            // Start checking
            for (var i = 0; i < response.ResponseHeaders.Count; i++)
            {
                var header = response.ResponseHeaders[i];

                // The name match ignores case, so any capitalisation of X-Content-Type-Options is
                // accepted.
                if (!header.Name.Equals(XContentTypeOptionsHeader, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                data = header.Value;

                // The whole value must equal nosniff apart from case; values with extra text, such
                // as "nosniff, nosniff", do not count.
                if (data.Equals(NoSniffValue, StringComparison.OrdinalIgnoreCase))
                {
                    hasHeader = true;
                    // Ending the iterator here means any matching header suppresses the finding,
                    // even if other copies hold different values.
                    yield break;
                }
            }

            // This check is unreachable: hasHeader is set only just before the iterator ends.
            if (hasHeader)
            {
                yield break;
            }

            Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");

            var sensorFinding = new FindingSensors(Name);
            // The recorded data is the last non-nosniff value, or an empty string when the header
            // is absent.
            sensorFinding.Properties.Add(FindingProperties.Data, data);
            yield return sensorFinding;
        }

    }
}
