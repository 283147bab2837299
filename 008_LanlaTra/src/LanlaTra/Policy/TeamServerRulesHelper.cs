/*
 * Turns server-side settings into an agent policy. ApplyConfigurationToPolicy works on a copy of
 * the given policy and filters its rules in sequence: assessment rules by assess.enable, inventory
 * rules by the inventory flags, protect rules by protect.enable, then any rule whose OnlyIf key
 * reads false. AddAssessSecurityControls instead changes the passed policy in place, appending
 * sanitizer and validator rules made by the injected builder.
 */
using System.Collections.Generic;
using NLog;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.ServerStartup;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Policy.Protect;
using LanlaTra.Policy.Tech;
using static DalteNo.Configurations.ConfigurationExtensions;

namespace LanlaTra.Policy
{
	/// <summary>
	/// Helper class to translate team server json settings into an in memory policy
	/// </summary>
	public class TeamServerRulesHelper : ITeamServerRulesHelper
	{
		private readonly IConfiguration _config;
		private readonly IControlRuleBuilder _controlRuleBuilder;
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TeamServerRulesHelper));

		public TeamServerRulesHelper(IConfiguration config, IControlRuleBuilder controlRuleBuilder)
		{
			_config = config;
			_controlRuleBuilder = controlRuleBuilder;
		}

		/// <summary>
		/// Does nothing when either argument is null; sanitizers are appended before validators.
		/// </summary>
		public void AddAssessSecurityControls(AgentPolicy policy, AssessFeatures assessFeatures)
		{
			if (policy == null || assessFeatures == null)
			{
				return;
			}

			AddSanitizers(assessFeatures.Sanitizers, policy);
			AddValidators(assessFeatures.Validators, policy);
		}

		/// <summary>
		/// This interacts with protect, assess, inventory common and external
		/// </summary>
		public AgentPolicy ApplyConfigurationToPolicy(AgentPolicy originalPolicy)
		{
			bool isAssessEnabled;
			bool inventoryEnabled;
			bool monitorDb;
			bool monitorLdap;
			bool monitorWebCalls;
			Dictionary<string, bool> dictionary;
#pragma warning disable S258 // Braces should not be omitted
#pragma warning disable S1006 // Method overrides should not change parameter defaults
			// A null policy is logged and yields null rather than an empty policy, so callers must
			// handle null.
			if (originalPolicy == null)
			{
				Logger.Error("Policy and Features were not set on the server before XML was requested");
				return null;
			}

			// Later steps replace the rule lists on this copy rather than on originalPolicy.
			AgentPolicy resultingPolicy = originalPolicy.Copy();

			isAssessEnabled = _config.GetBoolValue("assess.enable");
			if (!isAssessEnabled)
			{
                resultingPolicy.SigRules = resultingPolicy.SigRules.FindAll(r => r.RuleType != RuleType.Assessment);
			}

			inventoryEnabled = _config.GetBoolValue("inventory.enable");
			monitorDb = _config.GetBoolValue("inventory.inspect_database");
			monitorLdap = _config.GetBoolValue("inventory.inspect_ldap");
			monitorWebCalls = _config.GetBoolValue("inventory.inspect_web_calls");

			resultingPolicy.SigRules = resultingPolicy.SigRules.FindAll(s =>
			{
				// Technology rules survive if either inventory or assess is on; for example assess
				// on and inventory off keeps them.
				if (!inventoryEnabled && !isAssessEnabled && s is TechnologyRule)
				{
					return false;
				}

				if (!monitorDb && s is ComponentDatabaseRule)
				{
					return false;
				}

				if (!monitorLdap && s is ComponentLdapRule)
				{
					return false;
				}

				if (!monitorWebCalls && s is ComponentWsRule)
				{
					return false;
				}

				return true;
			});

			bool monitorProtect = _config.GetBoolValue("protect.enable");
			// Protect rules are emptied wholesale; the OnlyIf filter below touches only SigRules.
			if (!monitorProtect)
			{
				resultingPolicy.ProtectRules = new List<ProtectRule>();
			}

			// Caches each OnlyIf key's config value so it is read once per call; two rules sharing
			// a key that resolves false are both dropped after one lookup.
			dictionary = new Dictionary<string, bool>();

			resultingPolicy.SigRules = resultingPolicy.SigRules.FindAll(r =>
			{
                CommonRuleDetails details = r.GetCommonRuleDetails();
				// Rules without an OnlyIf key are always kept by this step.
				if (details.OnlyIf != null)
				{
					if (!dictionary.TryGetValue(details.OnlyIf, out bool dictionaryResult))
					{
						bool result = _config.GetBoolValue(details.OnlyIf);

						dictionary.Add(details.OnlyIf, result);

						dictionaryResult = result;
					}

					if (!dictionaryResult)
					{
						Logger.Debug(() => $"Disabled rule with signature '{r.MethodSignature}' as " +
										   $"only if was specified and the key '{details.OnlyIf}' resolved to false.");

						return false;
					}
				}

				return true;
			});
#pragma warning restore S258 // Braces should not be omitted
#pragma warning restore S1006 // Method overrides should not change parameter defaults

			return resultingPolicy;
		}

		private void AddSanitizers(List<Sanitizer> sanitizers, AgentPolicy policy)
		{
			if (sanitizers == null)
			{
				return;
			}

			// The set is local to this call, so it only catches repeated Api values within this
			// list, not rules already in the policy.
			HashSet<string> sanitizersSet = new HashSet<string>();
			for (int i = 0; i < sanitizers.Count; i++)
			{
				Sanitizer sanitizer = sanitizers[i];
				// The first entry for an Api claims it even if the builder then returns null; with
				// [A, A, B], the second A is skipped either way.
				if (sanitizersSet.Add(sanitizer.Api))
				{
					ControlRule sanitizerRule = _controlRuleBuilder.CreateSanitizerFromTeamServer(sanitizer);
					// A null result from the builder is silently not added.
					if (sanitizerRule != null)
					{
						policy.SigRules.Add(sanitizerRule);

						Logger.Debug(() => $"Added sanitizer with API `{sanitizer.Api}` to policy.");
					}
				}
				else
				{
					// If the above set add failed it means that the sanitizer set
					// already contained an element with the same Api value.
					Logger.Debug(() => $"Duplicate sanitizer skipped because sanitizer with API `{sanitizer.Api}` was already added to policy.");
				}
			}
		}

		private void AddValidators(List<Validator> validators, AgentPolicy policy)
		{
			if (validators == null)
			{
				return;
			}

			// Same dedup rule as sanitizers: the first validator per Api wins, and later
			// duplicates are only logged.
			HashSet<string> validatorsSet = new HashSet<string>();
			for (int i = 0; i < validators.Count; i++)
			{
				Validator validator = validators[i];
				if (validatorsSet.Add(validator.Api))
				{
					ControlRule validatorRule = _controlRuleBuilder.CreateValidatorFromTeamServer(validator);

                    if (validatorRule != null)
					{
						policy.SigRules.Add(validatorRule);

						Logger.Debug(() => $"Added validator with API `{validator.Api}` to policy.");
					}
				}
				else
				{
					Logger.Debug(() => $"Duplicate validator skipped because validator with API `{validator.Api}` was already added to policy.");
				}
			}
		}
	}
}
