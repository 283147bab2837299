using System;
using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Sensors.ActionMap
{
    /// <summary>
    /// Maps each rule's action id to its rule and runtime action, and can disable or restore
    /// assessment trigger rules from configuration.
    /// </summary>
    public class RuleActionMap
    {
        private static readonly object rulesLock = new object();
        /// <summary>
        /// Static, so every map shares it: each unknown action id is logged only once per process,
        /// however many maps or calls see it.
        /// </summary>
        private static readonly HashSet<int> finding = new HashSet<int>();
        private readonly Dictionary<int, RuleActionPair> ruleMap;

        /// <summary>
        /// Instantiate a RuleActionMap from the list of parsed Rules, and a set of
        /// IDataFlowActionCreators. The IDataFlowActionCreators are stateful objects that cache
        /// their objects by actionId, so these generated IDataFlowAction objects
        /// should be correct.
        /// </summary>
        /// <param name="sigRules">the parsed list of Telrario rules to build this map out of</param>
        /// <param name="actionCreators">the stateful action creators</param>
        public RuleActionMap(List<Rule> sigRules, List<IDataFlowActionCreator> actionCreators)
        {
            //build a map from all our rules - we need that map to find the rule for an actionId
            //at runtime. We also need it to build the actions for each rule, if any
            ruleMap = BuildMap(sigRules);

            //now put all our datafow actions into the map
            BuildActions(sigRules, actionCreators);

            //debug print
            DebugPrintRuleMap();
            Logging.LogVerbose(() => $"RuleActionMap built with {ruleMap.Count} rules.");
        }

        /// <summary>
        /// Build an initial map of actionId to RuleActionPair. Rule is set on each pair
        /// in this function.
        /// </summary>
        /// <param name="sigRules">rules to build dictionary from</param>
        /// <returns>initialized map of action id to rule/action pair</returns>
        private Dictionary<int, RuleActionPair> BuildMap(List<Rule> sigRules)
        {
            Dictionary<int, RuleActionPair> result = new Dictionary<int, RuleActionPair>(sigRules.Count);
            foreach (var sigRule in sigRules)
            {
                // When two rules share an ActionId, the later rule replaces the earlier one.
                result[sigRule.ActionId] = new RuleActionPair(sigRule);
            }
            return result;
        }

        /// <summary>
        /// For each action creator, for each received rule, ask the action creator
        /// to make an action for this rule.
        /// </summary>
        /// <param name="sigRules">telrario rules</param>
        /// <param name="actionCreators">collection of action creators</param>
        private void BuildActions(List<Rule> sigRules, List<IDataFlowActionCreator> actionCreators)
        {
            //for each actionCreater
            foreach (var actionCreator in actionCreators)
            {
                //loop each rule
                foreach (var rule in sigRules)
                {
                    //make action. if valid, store it in rule map
                    var action = actionCreator.MakeActionFromRule(rule);
                    if (action != null)
                    {
                        // Creators are asked in list order, so when several return an action for
                        // the same rule, the last creator's action wins.
                        ruleMap[rule.ActionId].Action = action;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the RuleActionMap when verbose logging is enabled.
        /// </summary>
        private void DebugPrintRuleMap()
        {
            if (Logging.LogLevel != LoggingLevel.Verbose)
            {
                return;
            }

            foreach (var kvp in ruleMap)
            {
                var pair = kvp.Value;
            }
        }

        /// <summary>
        /// Execute the action indicated by the id on param context.
        /// </summary>
        /// <param name="context"></param>
        public void ExecuteAction(ref DataFlowContext context)
        {
            var pair = GetRuleActionForId(context.RuleId);
            // The null check covers only the pair; a pair whose Action was never set throws here.
            pair?.Action.Execute(ref context);
        }

        /// <summary>
        /// Returns the rule action pair with the configured actionId, or null.
        /// If we don't have an entry in our action map we create a log entry stating so.
        /// </summary>
        /// <param name="actionId">the actionId which should exist as a key in the map rules and actions map created
        /// at agent bootstrap</param>
        /// <returns>A RuleActionPair</returns>
        public RuleActionPair GetRuleActionForId(int actionId)
        {
            if (ruleMap.TryGetValue(actionId, out var pair))
            {
                return pair;
            }

            lock (rulesLock)
            {
                // HashSet.Add returns false for an id that is already recorded, so the error and
                // stack trace are written only the first time an id is seen.
                if (finding.Add(actionId))
                {
                    Logging.LogError(
                        $"ActionId:'{actionId}' does not have entry in action map. Stack:{Environment.StackTrace}"
                    );
                }
            }

            return null;
        }

        /// <summary>
        /// Processes the 'assess.disabled_rules' Config value for a list of rule names that
        /// should be disabled. For each assessment trigger rule in our map, if its name is
        /// in that list, the rule is disabled in the running application and its action is
        /// replaced. Otherwise, if the rule is currently disabled, its original action
        /// is restored and it is enabled again.
        /// </summary>
        public void DisableRules(IConfig config, AppCreationSettings appSettings)
        {
            var rulesToDisable = GetRulesToDisable(config, appSettings);

            Logging.LogVerbose(
                () => $"{"Disabled rules:" + string.Join(",", rulesToDisable.ToArray())}"
            );
            
            var actionMaps = ruleMap.Values;

            foreach (var pair in actionMaps)
            {
                var rule = pair.Rule;

                // Only assessment trigger rules are subject to assess.disabled_rules; every other
                // rule keeps its current state.
                if (rule.RuleType != RuleType.Assessment)
                {
                    continue;
                }

                if (!(rule is Common.Policy.Dataflow.TriggerRule))
                {
                    continue;
                }

                // Names are compared exactly, with case counting. A rule that leaves the list is
                // enabled again on the next call.
                if (rulesToDisable.Contains(rule.Name))
                {
                    DisableRuleAction(pair);
                }
                else if (!rule.Enabled)
                {
                    // Rules disabled by something other than a DisableRuleAction wrapper stay
                    // disabled, since EnableRuleAction only undoes that wrapper.
                    EnableRuleAction(pair);
                }
            }
        }

        /// <summary>
        /// Disables a rule action, and marks the rule disabled (in the running application)
        /// as well, if the rule is currently enabled.
        /// </summary>
        /// <param name="pair">the pair to disable</param>
        private void DisableRuleAction(RuleActionPair pair)
        {
            // A rule that is already disabled is left alone, so calling this twice never wraps the
            // action a second time.
            if (pair.Rule.Enabled)
            {
                pair.Rule.Enabled = false;

                //only make a new action if we already have one that is not a currently
                //disabled DisabledRuleAction
                if (!(pair.Action is DisableRuleAction))
                {
                    //put the original action where we can recover it later
                    pair.Action = new DisableRuleAction(pair.Action);
                }
            }
        }

        /// <summary>
        /// Moves the original action back into a rule action pair IF that
        /// rule actions pair has the currently set action being a DisabledRuleAction
        /// </summary>
        /// <param name="pair">the pair to enable</param>
        private void EnableRuleAction(RuleActionPair pair)
        {
            // Only the wrapper's saved action can be put back; without a wrapper, both the rule
            // and its action stay unchanged.
            DisableRuleAction disabledAction = pair.Action as DisableRuleAction;
            if (disabledAction != null)
            {
                //re enable the rule object
                pair.Rule.Enabled = true;
                
                //set back to original action
                pair.Action = disabledAction.OriginalAction;
            }
        }
        
        private List<string> GetRulesToDisable(IConfig config, AppCreationSettings appSettings)
        {
            // A missing or empty setting gives an empty list, which re-enables every rule this
            // class disabled.
            var configOption = config.GetStringArrayValue("assess.disabled_rules", null, appSettings);
            if (configOption == null || configOption.Length == 0)
            {
                return new List<string>();
            }

            return new List<string>(configOption);
        }

        /// <summary>
        /// Hands out the live map rather than a copy, so changes made by DisableRules show through
        /// to callers.
        /// </summary>
        public IEnumerable<KeyValuePair<int, RuleActionPair>> GetRules() => ruleMap;

        public int Count => ruleMap.Count;
    }
}
