using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect
{
    public static class SerializationUtil
    {
        /// <summary>
        /// Converts all IDictionary objects into Dictionary objects so that the ActivityByRule dictionary
        /// will serialize properly. WCF cannot serialize Hashtable objects (used in ExceptionDataData), so it fails.
        /// </summary>
        public static void ConvertIDictionaryToSerializableDictionaries(ProtectActivity protectActivity)
        {
            // Each attacker gets a new dictionary, so running this twice rebuilds it rather than
            // appending.
            for (int i = 0; i < protectActivity.Attackers.Count; i++)
            {
                AttackerActivity attacker = protectActivity.Attackers[i];
                attacker.ActivityByRuleDictionary = new Dictionary<string, ProtectionRuleActivity>();

                // Add throws on a duplicate key, which the source map is expected not to contain.
                foreach (KeyValuePair<string, ProtectionRuleActivity> pair in attacker.ActivityByRule)
                {
                    attacker.ActivityByRuleDictionary.Add(pair.Key, pair.Value);
                }
            }
        }
    }
}
