using System.Collections.Generic;

namespace DalteNo.CommonConfig
{
    /// <summary>
    /// This class deals with keys changing names between key dialects, in particular, from legacy to key standards (start using periods instead of colons)
    /// </summary>
    public static class ChangedKeyMap
    {
        /// <summary>
        /// Only api.* keys are listed; each maps to a "telrario." name with the "api." segment
        /// dropped, for example "api.url" to "telrario.url".
        /// </summary>
        private static Dictionary<string,string> _map = new Dictionary<string, string>
        {
            {"api.api_key", "telrario.api_key"},
            {"api.certificate.ignore_cert_errors", "telrario.ignore_cert_errors"},
            {"api.proxy.auth_type",  "telrario.proxy.auth_type"},
            {"api.proxy.enable",  "telrario.proxy.enable"},
            {"api.proxy.pass", "telrario.proxy.pass"},
            {"api.proxy.url", "telrario.proxy.url"},
            {"api.proxy.user", "telrario.proxy.user"},
            {"api.service_key", "telrario.service_key"},
            {"api.tls_versions", "telrario.tls_versions"},
            {"api.url", "telrario.url"},
            {"api.user_name", "telrario.user_name"}
        };

        /// <summary>
        /// Returns false with oldName null for keys that have not moved.
        /// </summary>
        public static bool HasKeyMoved(string name, out string oldName)
        {
            return _map.TryGetValue(name, out oldName);
        }
    }
}
