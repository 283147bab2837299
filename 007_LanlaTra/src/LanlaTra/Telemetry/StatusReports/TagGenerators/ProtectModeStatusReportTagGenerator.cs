/*
 * Builds status-report tags holding the configured protection mode of each Protect rule. A fixed
 * table maps rule names to configuration keys. CreateTags walks that table and reads each key
 * through the configuration's protection-mode lookup, turning the result into text. The work is
 * synchronous, and the result is returned as an already-completed task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Telemetry.StatusReports.TagGenerators;

namespace LanlaTra.Telemetry.StatusReports.TagGenerators
{
    public class ProtectModeStatusReportTagGenerator : IStatusReportTagGenerator
    {
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Every key follows the pattern protect.rules.&lt;rule&gt;.mode. Adding an entry here adds
        /// a tag; for example, "xxe" yields the tag "protect_xxe" holding the text of the value
        /// read from protect.rules.xxe.mode.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _protectRuleToConfigurationKeyMap =
            new Dictionary<string, string>
            {
                { "sql-injection", "protect.rules.sql-injection.mode" },
                { "sql-injection-semantic-chaining", "protect.rules.sql-injection-semantic-chaining.mode" },
                {
                    "sql-injection-semantic-dangerous-functions",
                    "protect.rules.sql-injection-semantic-dangerous-functions.mode"
                },
                {
                    "sql-injection-semantic-suspicious-unions",
                    "protect.rules.sql-injection-semantic-suspicious-unions.mode"
                },
                { "sql-injection-semantic-tautologies", "protect.rules.sql-injection-semantic-tautologies.mode" },
                { "cmd-injection", "protect.rules.cmd-injection.mode" },
                { "cmd-injection-semantic-chained-commands", "protect.rules.cmd-injection-semantic-chained-commands.mode" },
                { "cmd-injection-semantic-dangerous-paths", "protect.rules.cmd-injection-semantic-dangerous-paths.mode" },
                { "cmd-injection-command-backdoors", "protect.rules.cmd-injection-command-backdoors.mode" },
                { "method-tampering", "protect.rules.method-tampering.mode" },
                { "path-traversal", "protect.rules.path-traversal.mode" },
                {
                    "path-traversal-semantic-file-security-bypass",
                    "protect.rules.path-traversal-semantic-file-security-bypass.mode"
                },
                { "reflected-xss", "protect.rules.reflected-xss.mode" },
                { "untrusted-deserialization", "protect.rules.untrusted-deserialization.mode" },
                { "xxe", "protect.rules.xxe.mode" },
                { "unsafe-file-upload", "protect.rules.unsafe-file-upload.mode" }
            };

        public ProtectModeStatusReportTagGenerator(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default)
        {
            // A new dictionary is built on each call, so every report reads the configuration as
            // it is at that moment. The tag keys stay unique because the table's keys are unique.
            return Task.FromResult<IReadOnlyDictionary<string, string>>(_protectRuleToConfigurationKeyMap.ToDictionary(
                map => $"protect_{map.Key}",
                map => GetProtectModeString(map.Value)
            ));
        }

        private string GetProtectModeString(string key)
        {
            // The tag value is the ToString() text of whatever GetProtectionModeValue returns for
            // the key.
            return _configuration.GetProtectionModeValue(key).ToString();
        }
    }
}
