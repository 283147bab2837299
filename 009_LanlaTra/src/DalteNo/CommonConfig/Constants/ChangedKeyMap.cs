/*
 * Answers whether a config key has a former name: HasKeyMoved looks the key up in a fixed static
 * dictionary where each api.* key points to its telrario.* counterpart, and hands that counterpart
 * back through its out parameter.
 */
using System.Collections.Generic;

namespace DalteNo.CommonConfig.Constants
{
    // Maps during hard rename - old values only exist in this map.

    public static class ChangedKeyMap
    {
        public static bool HasKeyMoved(string name, out string oldName)
        {
            // The lookup is ordinal and case-sensitive; on a miss oldName is null and the result
            // is false.
            return _changedKeyMap.TryGetValue(name, out oldName);
        }

        private static Dictionary<string, string> _changedKeyMap = new Dictionary<string, string>{
            {"api.api_key", "telrario.api_key"},
            {"api.certificate.ignore_cert_errors", "telrario.ignore_cert_errors"},
            {"api.proxy.auth_type", "telrario.proxy.auth_type"},
            {"api.proxy.enable", "telrario.proxy.enable"},
            {"api.proxy.pass", "telrario.proxy.pass"},
            {"api.proxy.url", "telrario.proxy.url"},
            {"api.proxy.user", "telrario.proxy.user"},
            {"api.service_key", "telrario.service_key"},
            {"api.tls_versions", "telrario.tls_versions"},
            {"api.url", "telrario.url"},
            {"api.user_name", "telrario.user_name"}

        };
    }
}
