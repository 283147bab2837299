/*
 * Maps a key that the shared changed-key map reports as moved to its new name, yielding nothing
 * for any other key.
 */
using DalteNo.Configurations.Models;
using System.Collections.Generic;

namespace DalteNo.Configurations.Translators
{
    public class ChangedKeyTranslator : ITranslator
    {
        public KeyDialect Dialect => KeyDialect.LegacyCommon;

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            if (CommonConfig.Constants.ChangedKeyMap.HasKeyMoved(originalKey, out var newKey))
            {
                yield return newKey;
            }
        }
    }
}
