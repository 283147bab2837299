/*
 * Builds the rule-to-action map from a policy's signature rules and stores it on the shared
 * sensors init state, where other code reads it. When assess is enabled in configuration, it then
 * logs the configured disabled rule names and has the new map disable rules from the same
 * configuration.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs.Logging;
using LanlaTra.Actions;
using LanlaTra.Policy;
using LanlaTra.Sensors;
using NLog;

namespace LanlaTra.Startup
{
    public class ActionMapCreator : IActionMapCreator
    {
        private readonly IConfiguration _config;
        private readonly List<IDataFlowActionCreator> _dataActionFlowCreators;
        private readonly SensorsInitState _sensorsInitState;

        public ActionMapCreator(IConfiguration config, IEnumerable<IDataFlowActionCreator> dataFlowActionCreators, SensorsInitState sensorsInitState)
        {
            _config = config;
            // Materializes the injected sequence once, so every map built by later SetupMap calls
            // gets the same creator list.
            _dataActionFlowCreators = new List<IDataFlowActionCreator>(dataFlowActionCreators);
            _sensorsInitState = sensorsInitState;
        }

        public void SetupMap(AgentPolicy policy)
        {
            // Replaces any map already on the shared state; each call rebuilds from the given
            // policy.
            _sensorsInitState.RuleActionMap = new RuleActionMap(policy.SigRules, _dataActionFlowCreators, _config);

            if(_config.GetBoolValue("assess.enable"))
            {
                var disabledRules = _config.GetStringArrayValue("assess.disabled_rules");

                Logging.GlobalLogger.Trace(() => $"ActionMapCreator.SetupMap disabled Assess rules: '{string.Join(",", disabledRules)}'");
                // The array read above only feeds the trace message; DisableRules is handed the
                // configuration and reads what it needs itself.
                _sensorsInitState.RuleActionMap.DisableRules(_config);
            }
        }
    }
}
