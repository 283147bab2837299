using System.Collections.Generic;

using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Assess.ResponseAnalysis;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

using NLog;
using NLog.Fluent;

using IConfiguration = DalteNo.Configurations.IConfiguration;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules
{
    /// <summary>
    /// Potential ClickJacking Check. The intent of this check is to check if a response may be subject of ClickJacking.
    /// We determine this be either finding an x-frame-options header (with proper value) or an explicit
    /// frame ancestor directive in the content security header.
    /// </summary>
    public class ClickJackingRule : DisableAwareRule, IHeaderRule
    {
        public string Name => "clickjacking-control-missing";

        public bool Enabled => IsEnabled;

        private readonly IFrameBreakingHeaderInspector _inspector;

        /// <summary>
        /// The same rule id is passed to the base class and returned by Name, so the configuration
        /// and the findings refer to one rule.
        /// </summary>
        public ClickJackingRule(IConfiguration config, IFrameBreakingHeaderInspector inspector) : base ("clickjacking-control-missing", config)
        {
            _inspector = inspector;
        }

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
        {
            // When the rule is disabled the sequence is empty, and nothing is reported for any
            // response.
            if (Enabled)
            {
                // only some file types are at risk to code injection via query parameters
                if (response.IsFileTypeSafeAgainstParamPollAndClickjacking)
                {
                    yield break;
                }

                // A single finding is produced per response, and only when the inspector finds
                // neither a frame-blocking header value nor a frame-ancestors directive.
                if (!_inspector.DoHeadersPreventClickJacking(response.ResponseHeaders))
                {
                    Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
                    yield return new FindingSensors(Name);
                }
            }
        }

        /// <summary>
        /// The logger is static, so every instance of this rule writes to one named logger.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("ClickJackingRule");
    }
}
