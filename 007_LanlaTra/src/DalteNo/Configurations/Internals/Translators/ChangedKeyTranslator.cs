/*
 * Rewrites a current key into its legacy spelling for the LegacyCommon dialect, yielding one key
 * when the map has an entry and none otherwise.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.Translators
{
    public class ChangedKeyTranslator : ITranslator
    {
        private readonly IChangedKeyMap _changedKeyMap;

        public KeyDialect Dialect => KeyDialect.LegacyCommon;

        public ChangedKeyTranslator(IChangedKeyMap changedKeyMap)
        {
            _changedKeyMap = changedKeyMap;
        }
        
        /// <summary>
        /// This is an iterator, so the map lookup runs only when the caller enumerates the result.
        /// </summary>
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            if (_changedKeyMap.TryGetMovedKey(originalKey, out string realKey))
            {
                yield return realKey;
            }
        }
    }
}
