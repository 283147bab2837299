/*
 * Holds one rule-and-action pair per rule action id and dispatches data flow contexts to the
 * matching action. Construction first seeds every rule with a no-op pair, then lets each action
 * creator fill in real actions. ExecuteAction and GetRuleActionForId look pairs up by id and log a
 * missing id only once per process. DisableRules can be called later, and repeatedly, to swap the
 * actions of configured dataflow trigger rules for a wrapper and to restore them once they leave
 * the configuration.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Actions
{
    public class RuleActionMap
    {
        private const string DisabledRulesKey = "assess.disabled_rules";

        public int Count => _ruleActionMap.Count;
        /// <summary>
        /// Keyed by Rule.ActionId; DisableRule and EnableRule change the pair objects in place, and
        /// no method here adds or removes entries after construction.
        /// </summary>
        private readonly Dictionary<int, RuleActionPair> _ruleActionMap;
        public RuleActionMap(List<Rule> sigRules, List<IDataFlowActionCreator> actionCreators)
        {
            // The map must be seeded before BuildActionMap, because its indexer lookups assume
            // every rule's ActionId is already a key.
            _ruleActionMap = CreateInitialMap(sigRules);
            BuildActionMap(sigRules, actionCreators);
            LogBuilderMap();
            Logging.LogVerbose(() => $"RuleActionMap built with {_ruleActionMap.Count} rules.");
        }
        private Dictionary<int, RuleActionPair> CreateInitialMap(List<Rule> rules)
        {
            var map = new Dictionary<int, RuleActionPair>(rules.Count);
            foreach (var rule in rules)
            {
                // Rules that share an ActionId collapse into one entry, and the last such rule in
                // the list wins.
                map[rule.ActionId] = new RuleActionPair(rule);
            }

            return map;
        }
        
        private void BuildActionMap(List<Rule> sigRules, List<IDataFlowActionCreator> actionCreators)
        {
            // Every creator is asked about every rule. When several creators return an action for
            // the same rule, the one latest in the list wins, and a null keeps the earlier action
            // or the no-op default.
            foreach (var creator in actionCreators)
            {
                foreach (var rule in sigRules)
                {
                    var action = creator.MakeActionFromRule(rule);
                    if (action != null)
                    {
                        _ruleActionMap[rule.ActionId].Action = action;
                    }
                }
            }
        }


        private void LogBuilderMap()
        {
            if (Logging.LogLevel != LoggingLevel.Debug)
            {
                // skip this stepd unless debug is on
                return;
            }

        }

        public void ExecuteAction(ref DataFlowContext context)
        {
            var action = GetRuleActionForId(context.RuleId);
            // An unknown id gives a null pair and nothing runs; a pair's Action starts as the
            // shared no-op and is only assigned non-null values here.
            action?.Action.Execute(ref context);
        }

        public RuleActionPair GetRuleActionForId(int actionId)
        {
            if (_ruleActionMap.TryGetValue(actionId, out var entry))
            {
                return entry;
            }

            // LoggedActionIds is static, so each missing id is logged once per process across all
            // maps; TryAdd returns false for ids already logged.
            if (LoggedActionIds.TryAdd(actionId, false))
            {
                Logging.LogError($"ActionId:'{actionId}' does not have entry in action map. Stack:{System.Environment.StackTrace}");
            }

            return null;
        }

        /// <summary>
        /// Disables any rules specified in assess.disabled_rules
        /// </summary>
        public void DisableRules(IConfiguration config, AppCreationSettings appSettings)
        {
            var disabledRules = GetDisabledRulesFromConfig(config, appSettings);
            Logging.LogVerbose(() => $"Disabled rules:{string.Join(",", disabledRules.ToArray())}");

            foreach (var pair in _ruleActionMap.Values)
            {
                var rule = pair.Rule;
                // Only dataflow trigger rules are affected; other rule kinds keep their Enabled
                // state whatever the configuration says.
                if (rule.RuleType != RuleType.Dataflow || !(rule is TriggerRule))
                {
                    continue;
                }

                // Names are matched exactly with List.Contains, so the configured entry must equal
                // Rule.Name in both case and spelling.
                if (disabledRules.Contains(rule.Name))
                {
                    DisableRule(pair);
                }
                else if (!rule.Enabled)
                {
                    // A rule that is off but no longer listed is handed to EnableRule, which only
                    // restores rules this map turned off itself.
                    EnableRule(pair);
                }
            }
        }

        private void DisableRule(RuleActionPair pair)
        {
            // Checking Enabled makes repeat calls harmless: a rule that is already off is left
            // alone, so its wrapper is not wrapped again.
            if (pair.Rule.Enabled)
            {
                pair.Rule.Enabled = false;
                if (!(pair.Action is DisableRuleAction))
                {
                    // replace the rule action with a noop
                    pair.Action = new DisableRuleAction(pair.Action);
                }
            }
        }

        private void EnableRule(RuleActionPair pair)
        {
            // Only a DisableRuleAction wrapper shows the rule was turned off here; a rule disabled
            // any other way stays off.
            if (pair.Action is DisableRuleAction dra)
            {
                pair.Rule.Enabled = true;
                pair.Action = dra.OriginalAction;
            }
        }

        private List<string> GetDisabledRulesFromConfig(IConfiguration config, AppCreationSettings appSettings)
        {
            // A null or empty value becomes an empty list, so DisableRules can call Join and
            // Contains without null checks.
            var prop = config.GetStringArrayValue(DisabledRulesKey, null, appSettings);
            if (prop == null || prop.Length == 0)
            {
                return new List<string>();
            }

            return new List<string>(prop);
        }

        public IEnumerable<KeyValuePair<int, RuleActionPair>> GetRules()
        {
            // Exposes the live dictionary, not a copy, so callers see later enable and disable
            // changes.
            return _ruleActionMap;
        }

        private static readonly ConcurrentDictionary<int, bool> LoggedActionIds = new ConcurrentDictionary<int, bool>();
    }
}
