/*
 * Holds a fixed table that pairs five configuration keys with alternate key names. The translators
 * ask IChangedKeyMap for a moved key through TryGetMovedKey.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.Translators
{
    public class ChangedKeyMap : IChangedKeyMap
    {
        public ChangedKeyMap()
        {
        }
        #region Moved configurations to match Telrario Security naming
        /// <summary>
        /// The table is static and readonly, so every instance shares it. Each entry maps a
        /// requested key, such as agent.dotnet.application_allowlist, to the second name listed
        /// beside it.
        /// </summary>
        private static readonly Dictionary<string, string> MovedKeys = new Dictionary<string, string>
        {
            {"agent.dotnet.app_pool_denylist", "agent.dotnet.app_pool_blacklist"},
            {"agent.dotnet.app_pool_allowlist", "agent.dotnet.app_pool_whitelist"},
            {"agent.dotnet.application_denylist", "agent.dotnet.application_blacklist"},
            {"agent.dotnet.application_allowlist", "agent.dotnet.application_whitelist"},
            {"agent.dotnet.web_module_allowlist", "agent.dotnet.web_module_whitelist"}
        };
        #endregion
        
        

    }
   
}
