/*
 * Builds status report tags holding the configured protection mode of each of 16 protect rules. A
 * fixed map pairs each rule name with its configuration key. CreateTags prefixes each rule name
 * with "protect_" and takes as its value the string form of the mode read from configuration for
 * that key. The configuration is read again on every call, the work is synchronous and returned as
 * a completed task, and the cancellation token is not used.
 */
using DalteNo.Configurations;
using DalteNo.Telemetry.StatusReports.TagGenerators;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Telemetry.StatusReports.TagGenerators
{
    public class ProtectModeStatusReportTagGenerator : IStatusReportTagGenerator
    {
        private readonly IConfiguration _configuration;

        public ProtectModeStatusReportTagGenerator(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Every key follows the pattern protect.rules.&lt;rule&gt;.mode; adding an entry here adds
        /// a tag, and a duplicate rule name would make the dictionary initializer throw when the
        /// generator is constructed.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _protectRuleToConfigurationKeyMap =
            new Dictionary<string, string>
            {
                {
                    "sql-injection",
                    "protect.rules.sql-injection.mode"
                },
                {
                    "sql-injection-semantic-chaining",
                    "protect.rules.sql-injection-semantic-chaining.mode"
                },
                {
                    "sql-injection-semantic-dangerous-functions",
                    "protect.rules.sql-injection-semantic-dangerous-functions.mode"
                },
                {
                    "sql-injection-semantic-suspicious-unions",
                    "protect.rules.sql-injection-semantic-suspicious-unions.mode"
                },
                {
                    "sql-injection-semantic-tautologies",
                    "protect.rules.sql-injection-semantic-tautologies.mode"
                },
                {
                    "cmd-injection",
                    "protect.rules.cmd-injection.mode"
                },
                {
                    "cmd-injection-semantic-chained-commands",
                    "protect.rules.cmd-injection-semantic-chained-commands.mode"
                },
                {
                    "cmd-injection-semantic-dangerous-paths",
                    "protect.rules.cmd-injection-semantic-dangerous-paths.mode"
                },
                {
                    "cmd-injection-command-backdoors",
                    "protect.rules.cmd-injection-command-backdoors.mode"
                },
                {
                    "method-tampering",
                    "protect.rules.method-tampering.mode"
                },
                {
                    "path-traversal",
                    "protect.rules.path-traversal.mode"
                },
                {
                    "path-traversal-semantic-file-security-bypass",
                    "protect.rules.path-traversal-semantic-file-security-bypass.mode"
                },
                {
                    "reflected-xss",
                    "protect.rules.reflected-xss.mode"
                },
                {
                    "untrusted-deserialization",
                    "protect.rules.untrusted-deserialization.mode"
                },
                {
                    "xxe",
                    "protect.rules.xxe.mode"
                },
                {
                    "unsafe-file-upload",
                    "protect.rules.unsafe-file-upload.mode"
                }
            };

        public Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default)
        {
            // For example, the entry sql-injection becomes the tag protect_sql-injection, whose
            // value is the mode read from protect.rules.sql-injection.mode; ToDictionary builds a
            // fresh dictionary each call.
            return Task.FromResult<IReadOnlyDictionary<string, string>>(_protectRuleToConfigurationKeyMap.ToDictionary(map => $"protect_{map.Key}", map => GetProtectModeString(map.Value)));
        }

        private string GetProtectModeString(string key)
        {
            // The tag value is whatever ToString gives for the returned mode value.
            return _configuration.GetProtectionModeValue(key).ToString();
        }
    }
}
