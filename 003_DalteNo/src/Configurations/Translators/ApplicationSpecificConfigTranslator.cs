using DalteNo.Configurations.Models;
using System.Collections.Generic;

namespace DalteNo.Configurations.Translators
{
    /// <summary>
    /// Maps legacy system configuration keys to current ones. One key can yield both a renamed key
    /// and a system property name.
    /// </summary>
    public class ApplicationSpecificConfigTranslator : ITranslator
    {
        public KeyDialect Dialect => KeyDialect.LegacySystemConfiguration;

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // Only supports list of hard-coded values
            if (ListOfTranslatedKeys.TryGetValue(originalKey, out var newKey))
            {
                // No return after this yield, so a key found in both tables produces two results,
                // the renamed key first.
                yield return newKey;
            }

            // Support app properties that come from a matching system property
            if (ListOfSystemProperties.TryGetValue(originalKey, out newKey))
            {
                yield return newKey;
            }
        }

        // These are keys to translate, but not from a system property, just directly using a different key
        private static readonly Dictionary<string, string> ListOfTranslatedKeys = new Dictionary<string, string>
        {
            { "application.code", "telrario.application.code" },

            { "application.group", "telrario.application.group" },

            { "application.name", "telrario.application.name" },

            { "application.tags", "telrario.application.tags" },

            { "application.session_id", "telrario.application.session_id" },

            { "application.session_metadata", "telrario.application.session_metadata" },

            { "application.version", "telrario.application.version" },

            { "assess.tags", "telrario.assess.tags" },

            { "inventory.tags", "telrario.inventory.tags" },
        };

        // These are keys that should come from a matching system property
        private static readonly Dictionary<string, string> ListOfSystemProperties = new Dictionary<string, string>
        {
            { "application.group", "Telrario.AppGroup" },

            { "application.name", "Telrario.AppName" },

            { "application.tags", "Telrario.AppTags" },

            { "application.version", "Telrario.AppVersion" },

            { "inventory.tags", "Telrario.LibraryTags" },

            { "assess.tags", "Telrario.FindingTags" },

            { "application.session_id", "Telrario.SessionId" },

            { "application.session_metadata", "Telrario.SessionMetadata" },
        };
    }
}
