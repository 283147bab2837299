using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Holds all of the code to manage <see cref="RuleActionMap"/> after it is constructed, primarily disabling rules.
    /// </summary>
    public static class RuleActionMapUtil
    {
        /// <summary>
        /// Disable rules that the server has requested not be run.
        /// </summary>
        /// <param name="ruleActionMap"></param>
        /// <param name="disabledRules"></param>
        /// <param name="config"></param>
        public static void DisableRulesByApplication(List<RuleActionPair> ruleActionMap, List<string> disabledRules, Config config)
        {
            // Disabled rules from the local configuration take precedence over the given list.
            var configValues = config.GetStringArrayValue("assess.disabled_rules", null, null);
            // A non-empty local list replaces the server list entirely and is not merged with it.
            // An empty local list leaves the server list in effect.
            if (configValues != null && configValues.Length > 0)
            {
                disabledRules = new List<string>(configValues);
            }
            // A null list is handled as empty, so every disabled trigger rule that
            // DisableRuleAction wrapped here is turned back on.
            if (disabledRules == null)
            {
                disabledRules = new List<string>();
            }
            else if (disabledRules.Count > 0)
            {
                Logging.Log(LoggingLevel.TRACE, () => $"Disabled rules:{string.Join(",", disabledRules.ToArray())}");
            }

            // Disable rules as needed
            for (int i = 0; i < ruleActionMap.Count; i++)
            {
                var map = ruleActionMap[i];
                var rule = map.Rule;
                // Only trigger rules are switched on or off. Rules of any other type are left as
                // they are.
                if (rule.RuleType == RuleType.Trigger && rule is TriggerRule)
                {
                    if (disabledRules.Contains(rule.Name))
                    {
                        // If the rule is currently enabled, we should disable it, and swap the action for a "disabled" action.
                        if (rule.Enabled)
                        {
                            // Enabled is changed on the shared rule object, so anything else that
                            // holds this rule sees the change too.
                            rule.Enabled = false;
                            // This avoids wrapping twice, which would otherwise store the disabled
                            // action as the one to restore.
                            if (!(map.Action is DisableRuleAction))
                            {
                                var disableAction = new DisableRuleAction(map.Action);
                                map.Action = disableAction;
                            }
                        }
                    }
                    else
                    {
                        // If the rule is currently disabled and not in the list, restore its original action.
                        if (!rule.Enabled)
                        {
                            // A rule disabled in some other way has no wrapper, and it stays
                            // disabled here.
                            DisableRuleAction disableAction = map.Action as DisableRuleAction;
                            if (disableAction != null)
                            {
                                rule.Enabled = true;
                                map.Action = disableAction.OriginalAction;
                            }
                        }
                    }
                }
            }
        }
    }
}
