/*
 * Gives the older name of a moved key for the legacy common dialect: one name from ChangedKeyMap,
 * or none for keys that never moved.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.Translators
{
    public class ChangedKeyTranslator : ITranslator
    {
        public Internals.Models.KeyDialect Dialect => Internals.Models.KeyDialect.LegacyCommon;
        
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            if(ChangedKeyMap.HasKeyMoved(originalKey, out string result))
            {
                yield return result;
            }
            yield break;
        }
    }
}
