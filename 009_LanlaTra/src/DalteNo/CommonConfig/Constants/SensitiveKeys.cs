/*
 * Reports whether a key is exactly api.api_key, api.service_key or api.proxy.pass, using a
 * case-sensitive lookup in a fixed static set.
 */
using System.Collections.Generic;

namespace DalteNo.CommonConfig.Constants
{
    public static class SensitiveKeys
    {
        public static bool IsSensitive(string key)
        {
            return _sensitiveKeysSet.Contains(key);
        }

        private static readonly HashSet<string> _sensitiveKeysSet = new HashSet<string>
        {
            "api.api_key",
            "api.service_key",
            "api.proxy.pass"
        };
    }
}
