/*
 * Copies a ProtectActivity's keyed data into SerializableDictionary fields in place: for each
 * attacker, every rule activity goes into ActivityByRuleDictionary, and each of that rule's five
 * event groups gets its per-second AttackTimeMap copied into AttackTimeMapDictionary. The source
 * dictionaries are left as they are and nothing is returned.
 */
using System.Collections.Generic;
using DalteNo;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect
{
  public static class SerializationUtil
  {
    public static void ConvertIDictionaryToSerializableDictionaries(ProtectActivity protectActivity)
    {
      for (int i = 0; i < protectActivity.Attackers.Count; ++i)
      {
        AttackerActivity attackerActivity = protectActivity.Attackers[i];
        // A fresh dictionary replaces any earlier one, so calling this again rebuilds the entries
        // instead of adding duplicate keys.
        attackerActivity.ActivityByRuleDictionary = new SerializableDictionary<string, ProtectionRuleActivity>();
        foreach (KeyValuePair<string, ProtectionRuleActivity> ruleActivity in attackerActivity.ActivityByRule)
        {
          attackerActivity.ActivityByRuleDictionary.Add(ruleActivity.Key, ruleActivity.Value);
          ConvertRuleDictionaries(ruleActivity.Value);
        }
      }
    }
    private static void ConvertRuleDictionaries(ProtectionRuleActivity protectRule)
    {
      RuleEventsDTM blocked = protectRule.Blocked;
      RuleEventsDTM blockedAtPerimeter = protectRule.BlockedAtPerimeter;
      RuleEventsDTM exploited = protectRule.Exploited;
      RuleEventsDTM suspicious = protectRule.Suspicious;
      RuleEventsDTM ineffective = protectRule.Ineffective;
      ConvertEventDictionary(blocked);
      ConvertEventDictionary(blockedAtPerimeter);
      ConvertEventDictionary(exploited);
      ConvertEventDictionary(suspicious);
      ConvertEventDictionary(ineffective);
    }
    private static void ConvertEventDictionary(RuleEventsDTM ruleEvents)
    {
      // Null event groups are skipped, and a null or empty AttackTimeMap leaves
      // AttackTimeMapDictionary untouched.
      if (ruleEvents == null) return;
      if (ruleEvents.AttackTimeMap?.Count > 0)
      {
        ruleEvents.AttackTimeMapDictionary = new SerializableDictionary<long, int>();
        foreach (var k in ruleEvents.AttackTimeMap)
        {
          ruleEvents.AttackTimeMapDictionary.Add(k.Key, k.Value);
        }
      }
    }
  }
}
