/*
 * Yields at most one finding, named by Name, for a response. It does so only when the enabled
 * check, the response helper's file-type check and the frame-breaking header inspector all let
 * evaluation reach the end. Because Evaluate is an iterator, none of these checks runs until the
 * caller enumerates the result.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public class ClickJackingRule : DisableAwareRule, IHeaderRule
    {
        private readonly IFrameBreakingHeaderInspector _inspector;
        private readonly IResponseRuleHelper _responseBodyRuleHelper;

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ClickJackingRule");

        public string Name => "clickjacking-control-missing";

        public bool Enabled => IsEnabled;

        public ClickJackingRule(IConfiguration config, IFrameBreakingHeaderInspector inspector, IResponseRuleHelper responseBodyRuleHelper) : base("clickjacking-control-missing", config)
        {
            _inspector = inspector;
            _responseBodyRuleHelper = responseBodyRuleHelper;
        }

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
        {
            if (!Enabled)
            {
                yield break;
            }

            if(_responseBodyRuleHelper.IsFileTypeSafeAgainstParamPollAndClickjacking(response) == false)
            {
                yield break;
            }

            if (_inspector.DoHeadersPreventClickJacking(response.ResponseHeaders))
            {
                yield break;
            }

            // The message is built inside a lambda, so its formatting is left to the logger.
            Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
            var finding = new FindingSensors(Name);
            yield return finding;
        }
    }
}
