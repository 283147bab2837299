/*
 * Covers the SystemConfiguration dialect, where each key maps to exactly one name: the key with
 * the telrario. prefix added in front.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.Translators
{
    public class SystemConfigurationConfigTranslator : ITranslator
    {
        public KeyDialect Dialect => KeyDialect.SystemConfiguration;

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // Example: "api.url" becomes "telrario.api.url".
            yield return "telrario." + originalKey;
        }
    }
}
