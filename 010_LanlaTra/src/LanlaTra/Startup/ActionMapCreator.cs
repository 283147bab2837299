/*
 * Builds the rule action map for an agent policy and stores it on the shared sensor init state.
 * When assess is enabled in configuration, it then has that map turn off configured rules. The map
 * must exist before DisableRules is called on it, and SetupMap ensures this by assigning it first.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model;
using NLog;

namespace LanlaTra.Startup
{
    public class ActionMapCreator : IActionMapCreator
    {
        private readonly IConfiguration _config;
        private readonly List<IDataflowActionCreator> _dataActionFlowCreators;
        private readonly SensorsInitState _sensorsInitState;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ActionMapCreator));

        public ActionMapCreator(IConfiguration config, IEnumerable<IDataflowActionCreator> dataflowActionCreators, SensorsInitState sensorsInitState)
        {
            _config = config;
            // The creators are copied into a list once, so every SetupMap call passes the same
            // list to each new map.
            _dataActionFlowCreators = dataflowActionCreators.ToList();
            _sensorsInitState = sensorsInitState;
        }

        public void SetupMap(AgentPolicy policy)
        {
            _sensorsInitState.RuleActionMap = new RuleActionMap(policy.SigRules, _dataActionFlowCreators, _config);

            if (_config.GetBoolValue("assess.enable"))
            {
                var disabledRules = _config.GetStringArrayValue("assess.disabled_rules");
                Logger.Trace(() => "SetupMap disabled Assess rules: '" + string.Join(",", disabledRules) + "'");
                _sensorsInitState.RuleActionMap.DisableRules(_config);
            }
        }
    }
}
