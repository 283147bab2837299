/*
 * Walks a ProtectActivity's attackers and copies each per-rule map, and each rule event's
 * attack-time map, into concrete Dictionary fields, changing the objects in place. The public
 * method drives the walk; the private helpers handle one rule activity's five event categories.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using System.Collections.Generic;

namespace LanlaTra.Protect
{
    public static class SerializationUtil
    {
        public static void ConvertIDictionaryToSerializableDictionaries(ProtectActivity protectActivity)
        {
            foreach (AttackerActivity aa in protectActivity.Attackers)
            {
                // A new dictionary replaces any earlier one, so calling this again rebuilds it
                // instead of adding to it.
                aa.ActivityByRuleDictionary =
                    new Dictionary<string, ProtectionRuleActivity>();
                foreach (var kvp in aa.ActivityByRule)
                {
                    aa.ActivityByRuleDictionary.Add(kvp.Key, kvp.Value);
                    ConvertProtectionRuleActivityDictionary(kvp.Value);
                }
            }
        }

        private static void ConvertProtectionRuleActivityDictionary(ProtectionRuleActivity ruleActivity)
        {
            ConvertRuleEventsDtmDictionary(ruleActivity.Blocked);
            ConvertRuleEventsDtmDictionary(ruleActivity.BlockedAtPerimeter);
            ConvertRuleEventsDtmDictionary(ruleActivity.Exploited);
            ConvertRuleEventsDtmDictionary(ruleActivity.Suspicious);
            ConvertRuleEventsDtmDictionary(ruleActivity.Ineffective);
        }

        private static void ConvertRuleEventsDtmDictionary(RuleEventsDTM ruleEvent)
        {
            // Categories with no events are null and are skipped.
            if (ruleEvent != null)
            {
                // A null or empty map leaves any existing AttackTimeMapDictionary as it was; it is
                // not cleared.
                if (ruleEvent.AttackTimeMap?.Count > 0)
                {
                    ruleEvent.AttackTimeMapDictionary = new Dictionary<long, int>();
                    foreach (var kvp in ruleEvent.AttackTimeMap)
                    {
                        ruleEvent.AttackTimeMapDictionary.Add(kvp.Key, kvp.Value);
                    }
                }
            }
        }
    }
}
