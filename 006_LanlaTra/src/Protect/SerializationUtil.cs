using System.Collections.Generic;
using DalteNo;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Protect
{
    /// <summary>
    /// Some of our protect models use IDictionary which does not get serialized correctly by Newtonsoft into the json body and results
    /// in sending invalid application settings to Teamserver which causes us not to be able to overwrite the settings on the server.
    /// This method converts all IDictionaries to SerializableDictionaries that Newtonsoft is able to serialize correctly.
    /// </summary>
    /// <param name="protectActivity">dtm that we're sending to TS</param>
    public static class SerializationUtil
    {
        public static void ConvertIDictionaryToSerializableDictionaries(ProtectActivity protectActivity)
        {
            // Attackers and ActivityByRule must be non-null, or this throws.
            for (int i = 0; i < protectActivity.Attackers.Count; i++)
            {
                var attacker = protectActivity.Attackers[i];
                //We know that we'll need this conversion either way as this is a required field so we initialize it here
                attacker.ActivityByRuleDictionary = new SerializableDictionary<string, ProtectionRuleActivity>();
                foreach (var attackerKeyValuePair in attacker.ActivityByRule)
                {
                    attacker.ActivityByRuleDictionary.Add(attackerKeyValuePair.Key, attackerKeyValuePair.Value);
                    // The rule activity object is shared, so converting it here also changes the
                    // one held in ActivityByRule.
                    ConvertProtectionRuleActivityDictionary(attackerKeyValuePair.Value);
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
            //AttackTimeMap is not marked a required field, so only set the attackTimeMapDictionary if there is something to convert.
            //The attackTimeMapDictionary field will be wrong otherwise
            if (ruleEvent?.AttackTimeMap?.Count > 0)
            {
                // With an empty map the previous AttackTimeMapDictionary value is left unchanged.
                ruleEvent.AttackTimeMapDictionary = new SerializableDictionary<long, int>();
                foreach (var ruleEventKeyValuePair in ruleEvent.AttackTimeMap)
                {
                    ruleEvent.AttackTimeMapDictionary.Add(ruleEventKeyValuePair.Key, ruleEventKeyValuePair.Value);
                }
            }
        }
    }
}
