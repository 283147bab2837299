using DalteNo.TeamServerMessages.ApplicationActivity;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Utility class for stuff related to serialization
    /// </summary>
    public static class SerializationUtil
    {
        /// <summary>
        /// Copies each attacker's activity by rule into a plain dictionary so it can be serialized
        /// </summary>
        public static void ConvertIDictionaryToSerializableDictionaries(ProtectActivity protectActivity)
        {
            // ActivityByRuleDictionary is replaced with a new dictionary on each call, so earlier
            // contents are dropped. It is then refilled entry by entry from ActivityByRule.
            for (var i = 0;
                 i < protectActivity.Attackers.Count;
                 i++)
            {
                var attacker = protectActivity.Attackers[i];
                attacker.ActivityByRuleDictionary = new Dictionary<string, ProtectionRuleActivity>();

                foreach (var kvp in attacker.ActivityByRule)
                {
                    attacker.ActivityByRuleDictionary.Add(kvp.Key, kvp.Value);
                }
            }
        }
    }
}
