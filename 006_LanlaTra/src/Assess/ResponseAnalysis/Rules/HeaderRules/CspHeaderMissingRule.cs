/*
 * Yields a finding when the rule is enabled and the response has no CSP header. The finding's
 * "data" property is set to an empty string.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Utilities;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules
{
    /// <summary>
    /// This rule examines responses for a CSP header that is missing
    /// </summary>
    public class CspHeaderMissingRule : DisableAwareRule, IHeaderRule
    {
    	private static readonly ILogger Logger = NLogManager.CreateLogger("CspHeaderMissingRule");

        public string Name => "csp-header-missing";
		public bool Enabled => IsEnabled;

        public CspHeaderMissingRule(IConfiguration config) : base("csp-header-missing", config)
        {
        }

		public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
		{
			if (!Enabled)
			{
				yield break;
			}

			var header = CspHeaderUtil.GetCspHeaderValue(response);

			// Any header value, even an empty one, counts as present; only null triggers the
			// finding.
			if (header != null)
			{
				yield break;
			}

			Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
			var finding = new FindingSensors(Name, response.ServerPath, response.ApplicationPath);
			// The "data" key is always added, so consumers can rely on it being present.
			finding.Properties.Add("data", string.Empty);
			yield return finding;
		}
	}
}
