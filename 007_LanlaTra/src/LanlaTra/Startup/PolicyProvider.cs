/*
 * Builds the agent policy on first request and caches it for later calls. BuildPolicy loads the
 * policy XML, feeds assess rules from it plus protect rules into the builder, and builds. It then
 * adds assess security controls from the server's feature config and returns the policy with
 * configuration applied.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Startup.Platform;

namespace LanlaTra.Startup
{
	/// <summary>
	/// Reads in resources and builds <see cref="AgentPolicy"/>.
	/// </summary>
	public class PolicyProvider : IPolicyProvider
	{
		private readonly IPolicyResourceHelper _policyResourceHelper;
		private readonly IAgentPolicyBuilder _policyBuilder;
		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly ITeamServerRulesHelper _rulesHelper;
		private AgentPolicy _policy;

		public PolicyProvider(
			IPolicyResourceHelper policyResourceHelper,
			IAgentPolicyBuilder policyBuilder,
			ISensorsEnvironment sensorsEnvironment,
			ITeamServerRulesHelper rulesHelper)
		{
			_policyResourceHelper = policyResourceHelper;
			_policyBuilder = policyBuilder;
			_sensorsEnvironment = sensorsEnvironment;
			_rulesHelper = rulesHelper;
		}

		public AgentPolicy GetPolicy()
		{
			// If BuildPolicy throws, nothing is cached, so the next call tries the whole build
			// again.
			return _policy ?? (_policy = BuildPolicy());
		}

		private AgentPolicy BuildPolicy()
		{
			var policyResources = _policyResourceHelper.GetPolicyContent();
			// Null or empty content stops startup before any rules reach the builder.
			if (string.IsNullOrEmpty(policyResources))
			{
				throw new SensorStartException(
					"Failed to load policy XML (via IPolicyResourceHelper.GetPolicyContent())");
			}
			
			_policyBuilder.AddAssessRulesFromXml(policyResources);
			_policyBuilder.AddProtectRules();

			var assessPolicy = _policyBuilder.Build();

			var serverFeatureConfig = _sensorsEnvironment.ServerInfo.FeatureConfig;

			// When the server info has no feature config or Features, null is passed as the assess
			// features.
			_rulesHelper.AddAssessSecurityControls(assessPolicy, serverFeatureConfig?.Features?.Assess);

			return _rulesHelper.ApplyConfigurationToPolicy(assessPolicy);
		}
	}
}
