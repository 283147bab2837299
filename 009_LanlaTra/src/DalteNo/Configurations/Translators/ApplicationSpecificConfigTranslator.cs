using System.Collections.Generic;
using Models = DalteNo.Configurations.Models;

namespace DalteNo.Configurations.Translators
{
    /// <summary>
    /// Translates a unified key into the names it has in the legacy system configuration dialect:
    /// first the prefixed "telrario." form, then the older app setting name. Keys missing from both
    /// maps yield nothing.
    /// </summary>
    public class ApplicationSpecificConfigTranslator : ITranslator
    {
        static readonly Dictionary<string, string> ApplicationSpecificConfigDictionary =
            new Dictionary<string, string>
            {
                { "application.code",               "telrario.application.code"             },
                { "application.group",              "telrario.application.group"            },
                { "application.name",               "telrario.application.name"             },
                { "application.tags",               "telrario.application.tags"             },
                { "application.session_id",         "telrario.application.session_id"       },
                { "application.session_metadata",   "telrario.application.session_metadata" },
                { "application.version",            "telrario.application.version"          },
                { "assess.tags",                    "telrario.assess.tags"                  },
                { "inventory.tags",                 "telrario.inventory.tags"               },
            };

        /// <summary>
        /// Only a subset of the application keys has an older app setting name; code has none.
        /// </summary>
        static readonly Dictionary<string, string> LegacyAppSettingKey =
            new Dictionary<string, string>
            {
                { "application.group",      "Telrario.AppGroup"    },
                { "application.name",       "Telrario.AppName"     },
                { "application.tags",       "Telrario.AppTags"     },
                { "application.version",    "Telrario.AppVersion"  },
                { "inventory.tags",         "Telrario.LibraryTags" },
                { "assess.tags",            "Telrario.FindingTags" },
                { "application.session_id",       "Telrario.SessionId"       },
                { "application.session_metadata", "Telrario.SessionMetadata" },
            };

        public Models.KeyDialect Dialect
        {
            get { return Models.KeyDialect.LegacySystemConfiguration; }
        }

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            string translated;

            // Both lookups run independently, so a key present in both maps yields two names,
            // prefixed form first, and callers see that order.
            if (ApplicationSpecificConfigDictionary.TryGetValue(originalKey, out translated))
            {
                yield return translated;
            }

            if (LegacyAppSettingKey.TryGetValue(originalKey, out translated))
            {
                yield return translated;
            }

        }
    }
}
