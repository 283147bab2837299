using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.Internals.Translators;

namespace DalteNo.Configurations.Translators
{
    /// <summary>
    /// Provides the translations from agent 3.x config keys to the equivalent web.config keys.
    /// </summary>
    public class LegacyAppConfigTranslator : ITranslator
    {
        /// <summary>
        /// Both legacy translators report this same dialect, so the dialect alone does not tell
        /// them apart.
        /// </summary>
        public Internals.Models.KeyDialect Dialect => Internals.Models.KeyDialect.LegacyAppConfig;

        /// <summary>
        /// First choice for each modern key: the prefixed web.config name.
        /// </summary>
        private static readonly Dictionary<string, string> KeyToWebConfigKeyMap = new Dictionary<string, string>()
        {
            { "application.group", "telrario.application.group" },
            { "application.name", "telrario.application.name" },
            { "application.code", "telrario.application.code" },
            { "application.tags", "telrario.application.tags" },
            { "application.version", "telrario.application.version" },
            { "inventory.tags", "telrario.inventory.tags" },
            { "assess.tags", "telrario.assess.tags" },
            { "application.session_id", "telrario.application.session_id" },
            { "application.session_metadata", "telrario.application.session_metadata" },
        };

        /// <summary>
        /// Older web.config names; "application.code" has no entry here, so it yields only one
        /// candidate.
        /// </summary>
        private static readonly Dictionary<string, string> KeyToLegacyWebConfigKeyMap = new Dictionary<string, string>()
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


        /// <summary>
        /// Translates keys the <see cref="Dialect">dialect</see> that this provider can translate
        /// into equivalent keys that the next provider can use.
        ///
        /// Since this translator is at the presentation layer for a few keys from the web.config, 
        /// it also returns a new mapping of the keys that should be used if they are set in the web.config.
        /// This ensures that all current web.config keys will work as expected by downstream Providers, 
        /// because it appoints the new internal keys and translates the older key names to those for downstream providers.
        /// 
        /// </summary>
        /// <param name="originalKey"></param>
        /// <returns></returns>
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // Order matters: the prefixed name is yielded before the older name, so downstream
            // lookups try it first.
            if (LegacyAppConfigTranslator.KeyToWebConfigKeyMap.TryGetValue(originalKey, out var newKey))
            {
                yield return newKey;
            }
            // A key in neither map yields an empty sequence rather than null.
            if (LegacyAppConfigTranslator.KeyToLegacyWebConfigKeyMap.TryGetValue(originalKey, out var newerKey))
            {
                yield return newerKey;
            }            
        }
    }
}
