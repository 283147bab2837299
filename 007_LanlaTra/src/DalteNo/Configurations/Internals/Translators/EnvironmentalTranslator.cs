/*
 * Produces environment-variable spellings of a key. The direct spelling always comes first,
 * followed by a second one when the changed-key map reports the key as moved.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.Translators
{
    public class EnvironmentalTranslator : ITranslator
    {
        private readonly IChangedKeyMap _changedKeyMap;

        public Models.KeyDialect Dialect => Models.KeyDialect.Environment;

        public EnvironmentalTranslator(IChangedKeyMap changedKeyMap) 
            => _changedKeyMap = changedKeyMap;

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            yield return CreateEnvKey(originalKey);

            // Only a moved key adds a candidate, so callers get one or two names, with the
            // original spelling first.
            if (_changedKeyMap.TryGetMovedKey(originalKey, out var changedKey))
            {
                yield return CreateEnvKey(changedKey);
            }
        }

        private static string CreateEnvKey(string name)
        {
            // Dots become double underscores and the name is upper-cased, so "a.b" becomes
            // "TELRARIO__A__B".
            return "TELRARIO__" + name.Replace(".", "__").ToUpperInvariant();
        }
    }
}
