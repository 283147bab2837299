/*
 * Builds the default telemetry tags that describe the protect rules' configured modes, one tag per
 * rule. Each key is "protect_" followed by the rule name. Each value is the text of the mode read
 * from the config key "protect.rules.<rule>.mode". Every call reads the config again and returns a
 * new dictionary with 16 entries, wrapped in an already completed Task. The cancellation token is
 * not used.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Telemetry;

namespace LanlaTra.Telemetry
{
    public class ProtectModeTelemetryDefaultTagGenerator : ITelemetryDefaultTagGenerator
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Example: "protect_" + "xxe" gives the tag "protect_xxe", whose value comes from
        /// "protect.rules.xxe.mode".
        /// </summary>
        private const string Prefix = "protect_";

        public ProtectModeTelemetryDefaultTagGenerator(IConfiguration config)
        {
            _config = config;
        }

        public Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default)
        {
            // The collection initializer calls Add, so a duplicated key would throw
            // ArgumentException when CreateTags is called.
            return Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>
            {
                { $"{Prefix}sql-injection", GetProtectModeString("protect.rules.sql-injection.mode") },
                { $"{Prefix}sql-injection-semantic-chaining", GetProtectModeString("protect.rules.sql-injection-semantic-chaining.mode") },
                { $"{Prefix}sql-injection-semantic-dangerous-functions", GetProtectModeString("protect.rules.sql-injection-semantic-dangerous-functions.mode") },
                { $"{Prefix}sql-injection-semantic-suspicious-unions", GetProtectModeString("protect.rules.sql-injection-semantic-suspicious-unions.mode") },
                { $"{Prefix}sql-injection-semantic-tautologies", GetProtectModeString("protect.rules.sql-injection-semantic-tautologies.mode") },
                { $"{Prefix}cmd-injection", GetProtectModeString("protect.rules.cmd-injection.mode") },
                { $"{Prefix}cmd-injection-semantic-chained-commands", GetProtectModeString("protect.rules.cmd-injection-semantic-chained-commands.mode") },
                { $"{Prefix}cmd-injection-semantic-dangerous-paths", GetProtectModeString("protect.rules.cmd-injection-semantic-dangerous-paths.mode") },
                { $"{Prefix}cmd-injection-command-backdoors", GetProtectModeString("protect.rules.cmd-injection-command-backdoors.mode") },
                { $"{Prefix}method-tampering", GetProtectModeString("protect.rules.method-tampering.mode") },
                { $"{Prefix}path-traversal", GetProtectModeString("protect.rules.path-traversal.mode") },
                { $"{Prefix}path-traversal-semantic-file-security-bypass", GetProtectModeString("protect.rules.path-traversal-semantic-file-security-bypass.mode") },
                { $"{Prefix}reflected-xss", GetProtectModeString("protect.rules.reflected-xss.mode") },
                { $"{Prefix}untrusted-deserialization", GetProtectModeString("protect.rules.untrusted-deserialization.mode") },
                { $"{Prefix}xxe", GetProtectModeString("protect.rules.xxe.mode") },
                { $"{Prefix}unsafe-file-upload", GetProtectModeString("protect.rules.unsafe-file-upload.mode") }
            });
        }

        /// <summary>
        /// The tag value is the ToString text of whatever GetProtectionModeValue returns for the
        /// key.
        /// </summary>
        private string GetProtectModeString(string key) => _config.GetProtectionModeValue(key).ToString();
    }
}
