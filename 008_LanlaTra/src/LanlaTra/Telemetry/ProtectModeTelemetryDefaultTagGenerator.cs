/*
 * Produces default telemetry tags that report the configured mode of each protect rule. Each tag
 * name is the rule id with the protect_ prefix. Its value is the text form of the mode read from
 * the matching protect.rules.<id>.mode setting, so protect_xxe comes from protect.rules.xxe.mode.
 * The configuration is read again on each CreateTags call, and the result is returned as an
 * already completed task.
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
		private const string Prefix = "protect_";
		private readonly IConfiguration _config;

		public ProtectModeTelemetryDefaultTagGenerator(IConfiguration config)
		{
			_config = config;
		}

		public Task<Dictionary<string, string>> CreateTags(CancellationToken cancellationToken = default)
		{
			// The collection initializer calls Add, so a duplicated tag name throws
			// ArgumentException when the tags are built. Adding a rule here needs both a unique
			// tag name and its config key.
			return Task.FromResult(new Dictionary<string, string>()
			{
				{ Prefix + "sql-injection", GetProtectModeString("protect.rules.sql-injection.mode") },
				{ Prefix + "sql-injection-semantic-chaining", GetProtectModeString("protect.rules.sql-injection-semantic-chaining.mode") },
				{ Prefix + "sql-injection-semantic-dangerous-functions", GetProtectModeString("protect.rules.sql-injection-semantic-dangerous-functions.mode") },
				{ Prefix + "sql-injection-semantic-suspicious-unions", GetProtectModeString("protect.rules.sql-injection-semantic-suspicious-unions.mode") },
				{ Prefix + "sql-injection-semantic-tautologies", GetProtectModeString("protect.rules.sql-injection-semantic-tautologies.mode") },
				{ Prefix + "cmd-injection", GetProtectModeString("protect.rules.cmd-injection.mode") },
				{ Prefix + "cmd-injection-semantic-chained-commands", GetProtectModeString("protect.rules.cmd-injection-semantic-chained-commands.mode") },
				{ Prefix + "cmd-injection-semantic-dangerous-paths", GetProtectModeString("protect.rules.cmd-injection-semantic-dangerous-paths.mode") },
				{ Prefix + "cmd-injection-command-backdoors", GetProtectModeString("protect.rules.cmd-injection-command-backdoors.mode") },
				{ Prefix + "method-tampering", GetProtectModeString("protect.rules.method-tampering.mode") },
				{ Prefix + "path-traversal", GetProtectModeString("protect.rules.path-traversal.mode") },
				{ Prefix + "path-traversal-semantic-file-security-bypass", GetProtectModeString("protect.rules.path-traversal-semantic-file-security-bypass.mode") },
				{ Prefix + "reflected-xss", GetProtectModeString("protect.rules.reflected-xss.mode") },
				{ Prefix + "untrusted-deserialization", GetProtectModeString("protect.rules.untrusted-deserialization.mode") },
				{ Prefix + "xxe", GetProtectModeString("protect.rules.xxe.mode") },
				{Prefix + "unsafe-file-upload", GetProtectModeString("protect.rules.unsafe-file-upload.mode") }
			});
		}

		private string GetProtectModeString(string key)
		{
			// The value GetProtectionModeValue returns for the key is converted to its string
			// form, and that string is used unchanged as the tag value.
			return _config.GetProtectionModeValue(key).ToString();
		}
	}
}
