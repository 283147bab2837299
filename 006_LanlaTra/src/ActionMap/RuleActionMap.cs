using System;
using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.DataFlow;

namespace LanlaTra.ActionMap
{
    // maps the action ID to the correct action
    public class RuleActionMap
    {
        /// <summary>
        /// Get the number of rules in the map.
        /// </summary>
        public int Count => _ruleActionMap.Count;

        // The log won't be logged every iteration through GetRuleActionForId, just the first time.
        private static readonly HashSet<int> LoggedActionIds = new HashSet<int>();

        /// <summary>
        /// Keyed by rule ActionId; filled once in the constructor and never re-keyed, so later
        /// changes only swap the Action on an existing pair.
        /// </summary>
        private readonly Dictionary<int, RuleActionPair> _ruleActionMap;

        /// <summary>
        /// Order matters: every rule must have a pair before BuildActionMap indexes the map by
        /// ActionId, or the indexer would throw for a rule with no entry.
        /// </summary>
        public RuleActionMap(List<Rule> sigRules, List<IDataFlowActionCreator> actionCreators)
        {
            _ruleActionMap = CreateInitialMap(sigRules);
            BuildActionMap(sigRules, actionCreators);
            LogBuilderMap();

            Logging.LogVerbose($"RuleActionMap built with {_ruleActionMap.Count} rules.");
        }

        /// <summary>
        /// Creates the initial RuleActionPair map, giving all of the rules in this initial state a DoNothingAction.
        /// </summary>
        /// <param name="rules">The rules</param>
        /// <returns>A dictionary mapping action id to RuleActionPair for all rules.</returns>
        private Dictionary<int, RuleActionPair> CreateInitialMap(List<Rule> rules)
        {
            // Duplicate ActionIds overwrite rather than throw, so the last rule with a given id
            // wins the slot.
            Dictionary<int, RuleActionPair> actionDict = new Dictionary<int, RuleActionPair>(rules.Count);

            foreach (Rule rule in rules)
            {
                // default action is DoNothingAction.
                // A DoNothingAction is a singleton action, so we should not dispose it. 
                actionDict[rule.ActionId] = new RuleActionPair(rule); 
            }

            return actionDict;
        }

        /// <summary>
        /// Builds the action map using the ActionCreators
        /// </summary>
        /// <param name="sigRules">The list of rules</param>
        /// <param name="actionCreators">The list of action creators</param>
        private void BuildActionMap(List<Rule> sigRules, List<IDataFlowActionCreator> actionCreators)
        {
            // run each rule through each creator to determine which Action should be used.
            // Currently only one creator will use each rule, but eventually RuleSets should be able to group
            // multiple rules together to one action. Ex, source of query and trace of query on Parameters.

            // if a rule is not supported on net core, its action will be null, and the default action will be used.
            foreach (IDataFlowActionCreator creator in actionCreators)
            {
                // Every creator sees every rule; if two creators both return an action for one
                // rule, the later creator in the list wins.
                foreach (Rule rule in sigRules)
                {
                    IDataFlowAction action = creator.MakeActionFromRule(rule);
                    if (action != null)
                    {
                        // A null from a creator leaves the existing action in place, so unclaimed
                        // rules keep DoNothingAction.
                        _ruleActionMap[rule.ActionId].Action = action;
                    }
                }
            }
        }

        /// <summary>
        /// Only proceeds when the log level is debug.
        /// </summary>
        private void LogBuilderMap()
        {
            // Returns early at any level other than Debug; at Debug nothing further runs either.
            if (Logging.LogLevel != LoggingLevel.Debug)
            {
                return;
            }
        }

        /// <summary>
        /// Execute the data flow action for the rule id in the context.
        /// </summary>
        /// <param name="context">The DataFlowContext</param>
        public void ExecuteAction(ref DataFlowContext context)
        {
            RuleActionPair pair = GetRuleActionForId(context.RuleId);
            // An unknown id yields null and nothing runs; the error for that id was already logged
            // once.
            pair?.Action.Execute(ref context);
        }

        /// <summary>
        /// Get the Rule and DataFlowAction for the given actionId.
        /// </summary>
        /// <param name="actionId">The id of the action.</param>
        /// <returns>Rule and action, for the actionId, or null if the actionId is invalid.</returns>
        public RuleActionPair GetRuleActionForId(int actionId)
        {
            // use tryGetValue to combine an attempt to get the requested rule action with the existence check into one call on a dictionary.
            // This should be faster than using 'if dictionary.ContainsKey', then 'return dictionary[key]' as that would be two lookups.
            if (_ruleActionMap.TryGetValue(actionId, out RuleActionPair pair))
            {
                return pair;
            }
            else if (LoggedActionIds.Add(actionId))
            {
                // LoggedActionIds is static and shared by every map, so an id that was missing in
                // any map is not logged again by another; HashSet is not synchronized across
                // threads.
                Logging.LogError($"ActionId:'{actionId}' does not have entry in action map. Stack:{Environment.StackTrace}");
            }
            return null;
        }


        /// <summary>
        /// Reapplies the full disabled set on each call: listed trigger rules are disabled, and
        /// previously disabled ones not listed are re-enabled, so an empty list re-enables all.
        /// </summary>
        public void DisableRules(IConfig config, AppCreationSettings appSettings)
        {
            // Read the current config
            var disabledRules = GetDisabledRulesFromConfig(config, appSettings);

            Logging.Log(LoggingLevel.Debug, () => "Disabled rules:" + string.Join(",", disabledRules));

            // Loop all rules
            foreach (var ruleActionPair in _ruleActionMap.Values)
            {
                Rule rule = ruleActionPair.Rule;

                // Only trigger rules are affected; source and trace rules ignore the disabled
                // list.
                if (rule.RuleType == RuleType.Trigger && rule is TriggerRule)
                {
                    // Disable the rule if config lists it, otherwise re-enable it if it was disabled
                    if (disabledRules.Contains(rule.Name))
                    {
                        // Matching is by exact, case-sensitive rule name, since List.Contains uses
                        // default string equality.
                        DisableRule(ruleActionPair);
                    }
                    else if (!rule.Enabled)
                    {
                        EnableRule(ruleActionPair);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the current action in DisableRuleAction so EnableRule can restore it; the Enabled
        /// check keeps repeated calls from wrapping twice.
        /// </summary>
        private void DisableRule(RuleActionPair pair)
        {
            if (pair.Rule.Enabled)
            {
                pair.Rule.Enabled = false;

                // if not already disabled
                if (!(pair.Action is DisableRuleAction))
                {
                    pair.Action = new DisableRuleAction(pair.Action);
                }
            }
        }

        private void EnableRule(RuleActionPair pair)
        {
            // Only a wrapped action can be re-enabled; a rule marked disabled without the wrapper
            // stays disabled.
            if (pair.Action is DisableRuleAction disableAction)
            {
                pair.Rule.Enabled = true;
                pair.Action = disableAction.OriginalAction;
            }
        }

        private List<string> GetDisabledRulesFromConfig(IConfig config, AppCreationSettings appSettings)
        {
            // A missing setting and an empty array both give an empty list, meaning no rules are
            // disabled.
            var disabledRulesArray = config.GetStringArrayValue("assess.disabled_rules", null, appSettings);
            if (disabledRulesArray == null || disabledRulesArray.Length == 0)
            {
                return new List<string>();
            }
            return new List<string>(disabledRulesArray);
        }

        public IEnumerable<KeyValuePair<int, RuleActionPair>> GetRules()
        {
            // Returns the live dictionary, not a copy, so callers see later action swaps.
            return _ruleActionMap;
        }
    }
}
