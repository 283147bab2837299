/*
 * Maps each current configuration key to the legacy key it replaced, and back again.
 * TryGetMovedKey looks the legacy name up by dictionary key, while TryGetOldKey recovers the
 * current name by scanning the values.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DalteNo.Configurations.Internals.Translators
{
    public class ChangedKeyMap : IChangedKeyMap
    {
        /// <summary>
        /// Current key to legacy key. Every value is distinct, so the reverse scan in TryGetOldKey
        /// can match at most one entry.
        /// </summary>
        private static readonly Dictionary<string, string> MovedKeys = new Dictionary<string, string>
        {
            {"agent.dotnet.app_pool_denylist", "agent.dotnet.app_pool_blacklist"},
            {"agent.dotnet.app_pool_allowlist", "agent.dotnet.app_pool_whitelist"},
            {"agent.dotnet.application_denylist", "agent.dotnet.application_blacklist"},
            {"agent.dotnet.application_allowlist", "agent.dotnet.application_whitelist"},
            {"agent.dotnet.web_module_allowlist", "agent.dotnet.web_module_whitelist"}
        };

        public bool TryGetMovedKey(string name, [NotNullWhen(true)] out string oldName)
        {
            return MovedKeys.TryGetValue(name, out oldName);
        }

        public bool TryGetOldKey(string oldName, [NotNullWhen(true)] out string name)
        {
            // A linear search over the entries. When nothing matches, FirstOrDefault yields the
            // default pair, whose Key and Value are both null.
            var preHit = MovedKeys.FirstOrDefault(i => i.Value == oldName);

            if (preHit.Key == null && preHit.Value == null)
            {
                name = null;
                return false;
            }

            name = preHit.Key ?? string.Empty;
            return true;
        }
    }
}
