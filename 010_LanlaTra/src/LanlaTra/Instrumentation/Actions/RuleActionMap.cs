using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.Instrumentation.Actions {

    /// <summary>
    /// Maps ActionIds to a playlist of RuleActions.
    /// Agent callbacks use ActionId to process instrumented methods.
    /// </summary>
    public class RuleActionMap {

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("RuleActionMap");

        /// <summary>
        /// Contains ActionIds that have been logged to prevent annoying repeated entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> LoggedActionIds = new ConcurrentDictionary<string, bool>();


        /// <summary>
        /// Maps ActionIds to their rule and action.
        /// </summary>
        private readonly Dictionary<string, RuleActionPair> _ruleActionMap;

        /// <summary>
        /// Number of rules in the map
        /// </summary>
        public int Count => _ruleActionMap.Count;

        /// <summary>
        /// Construct the map.
        /// </summary>
        public RuleActionMap(List<Rule> sigRules, List<IDataflowActionCreator> actionCreators, IConfiguration config) {

            // The initial map must exist first, because BuildActionMap indexes it by ActionId and
            // would throw on a missing key.
            _ruleActionMap = CreateInitialMap(sigRules);
            BuildActionMap(sigRules, actionCreators);

            LogBuilderMap(config);

            Logger.Trace(() => $"RuleActionMap built with {_ruleActionMap.Count} rules.");
        }

        /// <summary>
        /// Create the map that has all the actions set for "DoNothingAction" the default action.
        /// </summary>
        private Dictionary<string, RuleActionPair> CreateInitialMap(List<Rule> rules) {

            // Rules sharing an ActionId overwrite each other, so the last one in the list wins.
            var ruleActionMap = new Dictionary<string, RuleActionPair>(rules.Count);

            // add rules to the dictionary
            foreach (var rule in rules) {

                ruleActionMap[rule.ActionId] = new RuleActionPair(rule);
            }

            return ruleActionMap;
        }

        /// <summary>
        /// Set actions in builder map
        /// </summary>
        private void BuildActionMap(List<Rule> sigRules, List<IDataflowActionCreator> actionCreators) {

            // create actions and set in the dict
            foreach (var actionCreator in actionCreators) {

                foreach (var customRule in sigRules) {

                    IDataflowAction action = null;

                    action = actionCreator.MakeActionFromRule(customRule);

                    // skip rules this creator has no action for
                    if (action == null) {

                        continue;
                    }

                    // When several creators return an action for the same rule, the later creator
                    // in the list replaces the earlier one.
                    _ruleActionMap[customRule.ActionId].Action = action;
                }
            }
        }

        /// <summary>
        /// Log builder map
        /// </summary>
        /// <param name="config"></param>
        private void LogBuilderMap(IConfiguration config) {

            // Per-entry tracing is skipped unless the configured level is Verbose, since it walks
            // every entry.
            if (config.GetLoggingLevelValue("agent.logger.level") != LoggingLevel.Verbose)
                return;

            foreach (var pair in _ruleActionMap)
                Logger.Trace(() =>
                             $"RuleActionMap[{pair.Key}] {pair.Value.Rule.MethodSignature}, Rule:{pair.Value.Rule.GetType()}, Action:{pair.Value.Action.GetType()}");
        }

        /// <summary>
        /// Returns the action for the actionId
        /// </summary>
        public RuleActionPair GetRuleActionForId(string actionId) {

            // Null or empty ids return null without being recorded in LoggedActionIds.
            if (string.IsNullOrEmpty(actionId)) {

                Logger.Error($"GetRuleActionForId called with empty actionId. Stack:{Environment.StackTrace}");
                return null;
            }

            // return the action if we find it...
            if (_ruleActionMap.TryGetValue(actionId, out var ruleAction)) {
                return ruleAction;
            }

            // else notify submitter if we haven't seen this
            if (LoggedActionIds.TryAdd(actionId, false)) {

                Logger.Error($"ActionId:'{actionId}' does not have entry in action map. Stack:{Environment.StackTrace}");
            }

            return null;
        }

        /// <summary>
        /// Disable rules specified in the configuration file.
        /// </summary>
        /// <param name="config">Configuration file.</param>
        public void DisableRules(IConfiguration config) {
            // Get deserialized version of disable rules from configuration file
            var configDisabledRules = config.GetStringArrayValue("assess.disabled_rules");
            // This trace enumerates configDisabledRules lazily, only when tracing is enabled.
            Logger.Trace(() => $"Assess disabled rules: [{string.Join(", ", configDisabledRules)}].");
            var ruleList = new List<string>(configDisabledRules);

            // Actions are replaced on the existing pairs, so callers already holding a pair see
            // the change.
            foreach (var rule in _ruleActionMap.Values) {

                switch (rule.Rule.RuleType) {
                    // Rule types other than Assessment are left untouched.
                    default:

                    case RuleType.None:
                        break;

                    case RuleType.Assessment:
                        // An assessment rule that is not a TriggerRule is skipped, since only
                        // triggers are disabled by name.
                        if (!(rule.Rule is TriggerRule trigger)) {

                            continue;
                        }

                        // Name matching is exact and case-sensitive, as List.Contains uses the
                        // default string comparer.
                        if (ruleList.Contains(trigger.Name)) {

                            DisableRule(rule);
                        }
                        else {
                            // Rules no longer listed are re-enabled, so calling this again with
                            // new configuration both disables and restores.
                            EnableRule(rule);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Set RuleActionPair to disabled
        /// </summary>
        /// <param name="pair">rule action pair</param>
        private void DisableRule(RuleActionPair pair) {

            // if rule is already disabled
            if (pair.Action is DisableRuleAction) {

                // Returning here prevents wrapping twice, so one EnableRule always restores the
                // original action.
                return;
            }

            // set disabled
            pair.Action = new DisableRuleAction(pair.Action);
        }

        /// <summary>
        /// Set RuleActionPair to enabled
        /// </summary>
        /// <param name="pair">rule action pair</param>
        private void EnableRule(RuleActionPair pair) {

            var disabledAction = pair.Action as DisableRuleAction;

            if (disabledAction != null) {

                // The wrapped original is put back, so the action built earlier is kept rather
                // than rebuilt.
                pair.Action = disabledAction.OriginalAction;
            }
        }

        /// <summary>
        /// Get all rules
        /// </summary>
        /// <returns>enumerable list of rules</returns>
        public IEnumerable<KeyValuePair<string, RuleActionPair>> GetRules() {

            // The live dictionary is returned, so changes made later by DisableRules show through
            // it.
            return _ruleActionMap;

        }

        /// <summary>
        /// Get all disabled rules.
        /// </summary>
        /// <returns>enumerable list of rules</returns>
        public IEnumerable<Rule> GetDisabledRules() {

            // The query is lazy and reflects the disabled state when enumerated, not when called.
            return _ruleActionMap
                   .Where(i => i.Value.Action is DisableRuleAction)
                   .Select(i => i.Value.Rule);
        }

    }

}
