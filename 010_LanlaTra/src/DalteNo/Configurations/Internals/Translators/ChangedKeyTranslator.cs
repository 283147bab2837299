/*
 * Translates a key in the LegacyCommon dialect by yielding only the moved name that IChangedKeyMap
 * reports for it. A key with no moved entry gives an empty sequence.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.Translators
{
    public class ChangedKeyTranslator : ITranslator
    {
        private readonly IChangedKeyMap _changedKeyMap;

        public KeyDialect Dialect => KeyDialect.LegacyCommon;

        public ChangedKeyTranslator(
            IChangedKeyMap changedKeyMap)
        {
            _changedKeyMap = changedKeyMap;
        }

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // Because this is an iterator, the map lookup runs only when the caller enumerates the
            // result, and it yields at most one key.
            if (_changedKeyMap.TryGetMovedKey(originalKey, out var newKey))
            {
                yield return newKey;
            }
        }
    }
}
