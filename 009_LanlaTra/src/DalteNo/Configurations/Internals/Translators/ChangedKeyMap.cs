/*
 * Holds the one-way map from current "api." key names to their older names, which
 * ChangedKeyTranslator and EnvironmentalTranslator both consult to offer a fallback name.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.Translators
{
    /// <summary>
    /// Keys whose old name sat directly under "telrario." rather than "api.", e.g. "api.url" was
    /// "telrario.url".
    /// </summary>
    public static class ChangedKeyMap
    {
        private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
        {
            { "api.api_key", "telrario.api_key" },
            { "api.certificate.ignore_cert_errors", "telrario.ignore_cert_errors" },
            { "api.proxy.auth_type", "telrario.proxy.auth_type" },
            { "api.proxy.enable", "telrario.proxy.enable" },
            { "api.proxy.pass", "telrario.proxy.pass" },
            { "api.proxy.url", "telrario.proxy.url" },
            { "api.proxy.user", "telrario.proxy.user" },
            { "api.service_key", "telrario.service_key" },
            { "api.tls_versions", "telrario.tls_versions" },
            { "api.url", "telrario.url" },
            { "api.user_name", "telrario.user_name" }
        };

        /// <summary>
        /// Returns false and leaves oldName null for any key not listed. Matching is exact and
        /// case-sensitive, and only current names are keys, so an old name never maps back.
        /// </summary>
        public static bool HasKeyMoved(string name, out string oldName) => Keys.TryGetValue(name, out oldName);
    }
}
