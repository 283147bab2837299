/*
 * Builds the rule action map from a policy's signature rules, the injected dataflow action
 * creators and configuration, and stores it on the shared SensorsInitState. When assess is
 * enabled, it then disables rules according to configuration.
 */
using System.Collections.Generic;
using System.Linq;

using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model;

using ILogger = NLog.ILogger;
namespace LanlaTra.Startup;

/// <summary>
/// Creates the RuleActionMap
/// </summary>
public class ActionMapCreator : IActionMapCreator
{
    private readonly IConfiguration _config;
    private readonly List<IDataflowActionCreator> _dataActionFlowCreators;
    private readonly SensorsInitState _sensorsInitState;
    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ActionMapCreator));

    /// <summary>
    /// Creates an ActionMapCreator
    /// </summary>
    public ActionMapCreator(
        IConfiguration config,
        IEnumerable<IDataflowActionCreator> dataflowActionCreators,
        SensorsInitState sensorsInitState)
    {
        _config = config;
        // The creators are copied into a list once, so every SetupMap call reuses the same set of
        // creators.
        _dataActionFlowCreators = dataflowActionCreators.ToList();
        _sensorsInitState = sensorsInitState;
    }

    /// <summary>
    /// Creates the RuleActionMap and adds it to the initState
    /// </summary>
    public void SetupMap(AgentPolicy policy)
    {
        // Any map already held by the shared init state is replaced, so calling SetupMap again
        // discards the earlier map and its disabled rules.
        _sensorsInitState.RuleActionMap = new RuleActionMap(policy.SigRules, _dataActionFlowCreators, _config);
        if (_config.GetBoolValue("assess.enable"))
        {
            var disabledRules = _config.GetStringArrayValue("assess.disabled_rules");
            Logger.Trace(() => $"SetupMap disabled Assess rules: '{string.Join(",", disabledRules)}'");
            // DisableRules reads the configuration itself; the array above only feeds the trace
            // message.
            _sensorsInitState.RuleActionMap.DisableRules(_config);
        }
    }
}
