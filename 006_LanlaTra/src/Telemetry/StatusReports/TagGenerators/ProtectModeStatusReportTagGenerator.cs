/*
 * Reports the configured protection mode of each protect rule as status tags. A fixed table maps
 * each rule name to its configuration key. Every CreateTags call reads the current mode for each
 * key and emits "protect_" plus the rule name, mapped to the mode's text. The work is synchronous
 * and returned as an already completed task.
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
        /// <summary>
        /// There are sixteen rule-name-to-key entries, so sixteen tags are produced.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _protectRuleToConfigurationKeyMap;
        /// <summary>
        /// This is the namespace-qualified configuration type that supplies GetProtectionModeValue,
        /// not an IConfiguration from the using directives.
        /// </summary>
        private readonly Common.Configurations.IConfiguration _configuration;

        public ProtectModeStatusReportTagGenerator(Common.Configurations.IConfiguration configuration)
        {
            _protectRuleToConfigurationKeyMap = new Dictionary<string, string>{
                { "sql-injection", ConfigConstants.SQL_INJECTION_MODE },
                { "sql-injection-semantic-chaining", ConfigConstants.SQL_INJECTION_SEMANTIC_CHAINING_MODE},
                { "sql-injection-semantic-dangerous-functions", ConfigConstants.SQL_INJECTION_SEMANTIC_DANGEROUS_FUNCTIONS_MODE},
                { "sql-injection-semantic-suspicious-unions", ConfigConstants.SQL_INJECTION_SEMANTIC_SUSPICIOUS_UNIONS_MODE },
                { "sql-injection-semantic-tautologies", ConfigConstants.SQL_INJECTION_SEMANTIC_TAUTOLOGIES_MODE },
                { "cmd-injection", ConfigConstants.CMD_INJECTION_MODE },
                { "cmd-injection-semantic-chained-commands", ConfigConstants.CMD_INJECTION_SEMANTIC_CHAINED_COMMANDS_MODE },
                { "cmd-injection-semantic-dangerous-paths", ConfigConstants.CMD_INJECTION_SEMANTIC_DANGEROUS_PATHS_MODE },
                { "cmd-injection-command-backdoors", ConfigConstants.CMD_INJECTION_COMMAND_BACKDOORS_MODE },
                { "method-tampering", ConfigConstants.METHOD_TAMPERING_MODE },
                { "path-traversal", ConfigConstants.PATH_TRAVERSAL_MODE },
                { "path-traversal-semantic-file-security-bypass", ConfigConstants.PATH_TRAVERSAL_SEMANTIC_FILE_SECURITY_BYPASS_MODE },
                { "reflected-xss", ConfigConstants.REFLECTED_XSS_MODE },
                { "untrusted-deserialization", ConfigConstants.UNTRUSTED_DESERIALIZATION_MODE },
                { "xxe", ConfigConstants.XXE_MODE },
                { "unsafe-file-upload", ConfigConstants.UNSAFE_FILE_UPLOAD_MODE }
            };

            _configuration = configuration;
        }

        public Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default)
        {
            // Example: "sql-injection" becomes the tag "protect_sql-injection", whose value is
            // read from ConfigConstants.SQL_INJECTION_MODE. The rule names are unique, so
            // ToDictionary cannot hit a duplicate key. Values are read fresh on each call, so
            // configuration changes appear in the next report.
            return Task.FromResult((IReadOnlyDictionary<string, string>)_protectRuleToConfigurationKeyMap
                .ToDictionary(map => $"protect_{map.Key}", map => GetProtectModeString(map.Value)));
        }

        private string GetProtectModeString(string key)
        {
            // The text form of the returned mode becomes the tag value.
            return _configuration.GetProtectionModeValue(key).ToString();
        }
    }
}
