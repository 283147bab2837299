/*
 * Turns a configuration key into environment-variable names for the Environment dialect. It yields
 * the key itself first, then the moved name if IChangedKeyMap has one, and both pass through
 * CreateEnvKey.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.Translators
{
    public class EnvironmentalTranslator : ITranslator
    {
        private readonly IChangedKeyMap _changedKeyMap;

        public KeyDialect Dialect => KeyDialect.Environment;

        public EnvironmentalTranslator(
            IChangedKeyMap changedKeyMap)
        {
            _changedKeyMap = changedKeyMap;
        }

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // The current name is yielded before any moved name, so it always comes first in the
            // sequence.
            yield return CreateEnvKey(originalKey);

            // At most two names come out. A key with no moved entry yields a single name, and the
            // lookup only runs if enumeration continues past the first name.
            if (_changedKeyMap.TryGetMovedKey(originalKey, out var movedKey))
            {
                yield return CreateEnvKey(movedKey);
            }
        }

        private static string CreateEnvKey(string name)
        {
            // Example: "agent.dotnet.app_pool_denylist" becomes
            // "TELRARIO__AGENT__DOTNET__APP_POOL_DENYLIST". Dots become double underscores while
            // single underscores are kept. ToUpperInvariant ignores the current culture.
            return "TELRARIO__" + name.Replace(".", "__").ToUpperInvariant();
        }
    }
}
