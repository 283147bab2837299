using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.Translators;

namespace DalteNo.Configurations.Translators
{
    /// <summary>
    /// This class translates a set of key / value pairs in DotNetAgent config parlance given such pairs
    /// appear in .NET Core's ConfigurationManager. The only thing this class translates is the keys
    /// we expect the caller to be able to find as settings in the .NET Core model.
    /// </summary>
    public class LegacyNetCoreAppConfigTranslator : ITranslator
    {
        /// <summary>
        /// This translator only fills the LegacyAppConfig dialect that AppConfigValueProvider
        /// queries last.
        /// </summary>
        public KeyDialect Dialect => KeyDialect.LegacyAppConfig;

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // Keys without a mapping yield nothing, so those settings have no legacy app-config
            // spelling.
            if (KeyToWebConfigKeyMap.TryGetValue(originalKey, out string translatedKey))
            {
                yield return translatedKey;
            }
        }

        /// <summary>
        /// Lookups are ordinal and case-sensitive, so original keys must match these lowercase
        /// forms exactly.
        /// </summary>
        private static readonly Dictionary<string, string> KeyToWebConfigKeyMap = new Dictionary<string, string>
        {
            ["application.group"] = "Telrario.AppGroup",
            ["application.name"] = "Telrario.AppName",
            ["application.tags"] = "Telrario.AppTags",
            ["application.version"] = "Telrario.AppVersion",
            ["inventory.tags"] = "Telrario.LibraryTags",
            ["assess.tags"] = "Telrario.FindingTags",
        };
    }
}
