using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.Configurations.Models;

namespace DalteNo.Configurations.Translators
{
    /// <summary>
    /// Handles translating keys from dotted yaml notation to environmental vars
    /// </summary>
    public class EnvironmentalTranslator : ITranslator
    {
        public KeyDialect Dialect => KeyDialect.Environment;

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // The current key is yielded before any moved key, so callers that stop at the first
            // match prefer it over the moved name.
            yield return ToEnvironmentalVar(originalKey);
            // Only keys listed in the changed-key map add a second candidate; all others produce
            // exactly one name.
            if (Constants.ChangedKeyMap.HasKeyMoved(originalKey, out string movedKey))
            {
                yield return ToEnvironmentalVar(movedKey);
            }
        }

        private static string ToEnvironmentalVar(string namespacedKey)
        {
            // Dots become double underscores and the result is upper-cased with the invariant
            // culture, e.g. "agent.logger.level" gives "TELRARIO__AGENT__LOGGER__LEVEL".
            return "TELRARIO__" + namespacedKey.Replace(".", "__").ToUpperInvariant();
        }
    }
}
