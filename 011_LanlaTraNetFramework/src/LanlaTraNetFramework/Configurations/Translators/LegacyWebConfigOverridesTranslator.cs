using System.Collections.Generic;
using DalteNo.Configurations.Models;
using DalteNo.Configurations.Translators;

namespace LanlaTraNetFramework.Configurations.Translators
{
    public class LegacyWebConfigOverridesTranslator : ITranslator
    {
        /// <summary>
        /// This dictionary contains the translation from the standard configuration keys to what was used in the
        /// (now defunct) Web.Config (or App.Config) override.
        /// </summary>
        private static readonly Dictionary<string, string> KeyToWebConfigKeyMap = new Dictionary<string, string>
        {
            {"application.group", "Telrario.AppGroup"},
            {"application.name", "Telrario.AppName"},
            {"application.tags", "Telrario.AppTags"},
            {"application.version", "Telrario.AppVersion"},
            {"inventory.tags", "Telrario.LibraryTags"},
            {"assess.tags", "Telrario.FindingTags"},
        };

        public KeyDialect Dialect => KeyDialect.Legacy;

        /// <summary>
        /// Yields nothing for keys outside the map, so the legacy dialect adds no candidates and
        /// only the standard key is checked.
        /// </summary>
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // Lookup is case-sensitive; "Application.Name" would not match.
            if (KeyToWebConfigKeyMap.TryGetValue(originalKey, out var key))
            {
                yield return key;
            }
        }
    }
}
