/*
 * Reports a missing Content-Security-Policy header: when the rule is enabled and CspHeaderUtil
 * finds none of its recognised CSP header names on the response, Evaluate yields one finding named
 * csp-header-missing, and otherwise it yields nothing.
 */
using LanlaTra.Sensors.Model;
using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;
using DalteNo.Logs;
using LanlaTra.Product.Assess.Findings;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public class CspHeaderMissingRule : DisableAwareRule, IHeaderRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("CspHeaderMissingRule");

        public string Name
        {
            get
            {
                return "csp-header-missing";
            }
        }

        public bool Enabled
        {
            get
            {
                return IsEnabled;
            }
        }

        public CspHeaderMissingRule(DalteNo.Configurations.IConfiguration config) : base("csp-header-missing", config)
        {
        }

        /// <summary>
        /// This is an iterator method, so the enabled check, the header lookup and the logging run
        /// only when the caller enumerates the result, and they run again on each enumeration.
        /// </summary>
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
        {
            if (!Enabled)
            {
                yield break;
            }

            // Check if a CSP Header exists, and if so then this rule will return nothing.
            if (CspHeaderUtil.GetCspHeaderValue(response) != null)
            {
                yield break;
            }

            Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");

            var eFinding = new FindingSensors(Name);
            // Data is set to an empty string because an absent header has no value to attach.
            eFinding.Properties.Add(FindingProperties.Data, string.Empty);
            yield return eFinding;
        }
    }
}
