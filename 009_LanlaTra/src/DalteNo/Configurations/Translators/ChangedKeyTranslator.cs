/*
 * Maps a unified key to its newer name in the legacy common dialect when the changed-key map
 * reports that it moved; keys that have not moved yield nothing.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Translators
{
    public class ChangedKeyTranslator : ITranslator
    {
        public Models.KeyDialect Dialect
        {
            get { return Models.KeyDialect.LegacyCommon; }
        }

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            string newKey;
            if (CommonConfig.Constants.ChangedKeyMap.HasKeyMoved(originalKey, out newKey))
            {
                yield return newKey;
            }
        }
    }
}
