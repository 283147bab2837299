/*
 * Prepares tracked defend activity for sending by copying each concurrent map into a serializable
 * dictionary field beside it. It walks every attacker, then each rule activity and its four
 * outcome buckets. It copies both the per-rule map and each per-second attack map. The concurrent
 * maps are left as they are, and only the new fields are assigned.
 */
using System.Collections.Generic;

using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using LanlaTra.Sensors.ApplicationActivity;


namespace LanlaTra.Sensors.Rasp
{
    public static class SerializationUtil
    {
        /// <summary>
        /// We use this method to convert the ConcurrentDictionary instance variables to normal dictionaries, because the original types are not serializable over gRpc.
        /// </summary>
        public static void ConvertIDictionaryToSerializableDictionaries(DefendActivity defendActivity)
        {
            for (int i = 0; i < defendActivity.Attackers.Count; i++)
            {
                AttackerActivity attackerActivity = defendActivity.Attackers[i];
                // An attacker with no rule activity is skipped, and its dictionary field is left
                // as it was.
                if (attackerActivity.ActivityByRule.Count > 0)
                {
                    // A fresh dictionary is made on each call, so converting again does not run
                    // into keys left from a previous run.
                    attackerActivity.ActivityByRuleDictionary = new SerializableDictionary<string, ProtectionRuleActivity>();
                    foreach (KeyValuePair<string, ProtectionRuleActivity> pair in attackerActivity.ActivityByRule)
                    {
                        attackerActivity.ActivityByRuleDictionary.Add(pair.Key, pair.Value);
                        ConvertProtectionRuleActivityDictionary(pair.Value);
                    }
                }
            }
        }

        private static void ConvertProtectionRuleActivityDictionary(ProtectionRuleActivity ruleActivity)
        {
            // All four outcome buckets are converted the same way.
            ConvertRuleEventsDTMDictionary(ruleActivity.Blocked);
            ConvertRuleEventsDTMDictionary(ruleActivity.BlockedAtPerimeter);
            ConvertRuleEventsDTMDictionary(ruleActivity.Exploited);
            ConvertRuleEventsDTMDictionary(ruleActivity.Ineffective);
        }

        private static void ConvertRuleEventsDTMDictionary(RuleEventsDTM ruleEvent)
        {
            // An empty attack map also leaves its dictionary field unassigned.
            if (ruleEvent.AttackTimeMap.Count > 0)
            {
                ruleEvent.AttackTimeMapDictionary = new SerializableDictionary<long, int>();
                foreach (KeyValuePair<long, int> pair in ruleEvent.AttackTimeMap)
                {
                    ruleEvent.AttackTimeMapDictionary.Add(pair.Key, pair.Value);
                }
            }
        }
    }
}
