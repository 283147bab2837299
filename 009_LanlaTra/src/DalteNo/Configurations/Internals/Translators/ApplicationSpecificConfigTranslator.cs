/*
 * Maps an application-level setting name to the other names it may be stored under in the system
 * configuration dialect. TranslateKey checks the prefixed table first and the short-name table
 * second, and yields each hit in that order. So "application.name" yields
 * "telrario.application.name" and then "Telrario.AppName", "application.code" yields only its
 * prefixed form, and an unlisted key yields nothing.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.Translators
{
    public class ApplicationSpecificConfigTranslator : ITranslator
    {
        /// <summary>
        /// Marks the yielded names as belonging to the system configuration dialect rather than the
        /// environment or common ones.
        /// </summary>
        public Internals.Models.KeyDialect Dialect => Internals.Models.KeyDialect.SystemConfiguration;

        /// <summary>
        /// Prefixed forms: each key gains a "telrario." prefix, e.g. "application.name" becomes
        /// "telrario.application.name".
        /// </summary>
        private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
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

        /// <summary>
        /// Short names for a subset of keys; application.code has none.
        /// </summary>
        private static readonly Dictionary<string, string> SimpleKeys = new Dictionary<string, string>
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
        /// As a lazy iterator, nothing is looked up until enumeration. Both dictionaries use the
        /// default comparer, so matching is exact and case-sensitive, and a null key throws only
        /// when enumerated.
        /// </summary>
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // Check for application. or assess. or inventory.
            if(Keys.TryGetValue(originalKey, out string result))
            {
                yield return result;
            }
            // Try the ones that can be used simply
            if (SimpleKeys.TryGetValue(originalKey, out result))
            {
                // Runs even after a prefixed hit, so keys found in both tables produce two
                // candidates rather than one.
                yield return result;
            }

            yield break;
        }
    }
}
