/*
 * Builds the agent policy once and caches it. On the first request it loads the policy XML and
 * fails with SensorStartException if the XML is null or empty. It adds assess rules from the XML
 * and the protect rules, builds the policy, adds assess security controls from the server's assess
 * feature settings, and returns the policy after configuration has been applied.
 */
using LanlaTra.Platform;
using LanlaTra.Policy;

namespace LanlaTra.Startup
{
	public class PolicyProvider : IPolicyProvider
	{
		AgentPolicy _policy;
		readonly IPolicyResourceHelper _policyResourceHelper;
		readonly IAgentPolicyBuilder _policyBuilder;
		readonly ISensorsEnvironment _sensorsEnvironment;
		readonly ITeamServerRulesHelper _rulesHelper;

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

		/// <summary>
		/// Builds only while the cached field is null; later calls return the same instance.
		/// </summary>
		public AgentPolicy GetPolicy() => _policy ??= BuildPolicy();

		AgentPolicy BuildPolicy()
		{
			var policyXml = _policyResourceHelper.GetPolicyContent();
			if (string.IsNullOrEmpty(policyXml))
			{
				// SensorsInitializer catches this, marks the application Error and ignores it.
				throw new SensorStartException("Failed to load policy XML (via IPolicyResourceHelper.GetPolicyContent())");
			}

			_policyBuilder.AddAssessRulesFromXml( policyXml );
			_policyBuilder.AddProtectRules();
			var policy = _policyBuilder.Build();

			// FeatureConfig is set on ServerInfo by ServerStartReporter, so the server report must
			// succeed before the policy is built.
			var appInfo = _sensorsEnvironment.ServerInfo;
			var serverFeatureConfig = appInfo.FeatureConfig;
			_rulesHelper.AddAssessSecurityControls(policy, serverFeatureConfig.Features.Assess);

			return _rulesHelper.ApplyConfigurationToPolicy(policy);
		}
	}
}
