/*
 * Builds the agent policy lazily on the first GetPolicy call and caches it, so later calls return
 * the same object. The build loads the policy XML, adds assess rules parsed from it plus the
 * protect rules, and builds the policy. It then adds assess security controls from the server's
 * feature config and applies configuration settings to the result.
 */
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Startup.Platform;

namespace LanlaTra.Startup
{
    /// <summary>Handles building up the policy</summary>
    public class PolicyProvider : IPolicyProvider
    {
        private readonly IPolicyResourceHelper _policyResourceHelper;
        private readonly IAgentPolicyBuilder _policyBuilder;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITeamServerRulesHelper _rulesHelper;

        /// <summary>
        /// Stays null until a build completes. If BuildPolicy throws, nothing is stored, so the
        /// next GetPolicy call tries again.
        /// </summary>
        private AgentPolicy _policy;

        /// <summary>Constructor</summary>
        /// <param name="policyResourceHelper">Handles getting rule content</param>
        /// <param name="policyBuilder">Reads the policy file for new rule settings</param>
        /// <param name="sensorsEnvironment">Telrario sensors environment</param>
        /// <param name="rulesHelper">Utility that sets settings on rules based on Telrario configuration</param>
        public PolicyProvider(IPolicyResourceHelper policyResourceHelper, IAgentPolicyBuilder policyBuilder, ISensorsEnvironment sensorsEnvironment, ITeamServerRulesHelper rulesHelper)
        {
            _policyResourceHelper = policyResourceHelper;
            _policyBuilder = policyBuilder;
            _sensorsEnvironment = sensorsEnvironment;
            _rulesHelper = rulesHelper;
        }

        /// <inheritdoc />
        public AgentPolicy GetPolicy() => _policy ?? (_policy = BuildPolicy());

        private AgentPolicy BuildPolicy()
        {
            string policyContent = _policyResourceHelper.GetPolicyContent();

            // Both null and empty content stop startup with SensorStartException, and no policy is
            // cached.
            if (string.IsNullOrEmpty(policyContent))
            {
                throw new SensorStartException("Failed to load policy XML (via IPolicyResourceHelper.GetPolicyContent())");
            }

            _policyBuilder.AddAssessRulesFromXml(policyContent);
            _policyBuilder.AddProtectRules();

            var policy = _policyBuilder.Build();

            // FeatureConfig or Features may be null; the null-conditionals then pass null as the
            // assess features rather than throwing.
            var teamServerFeatureConfig = _sensorsEnvironment.ServerInfo.FeatureConfig;
            _rulesHelper.AddAssessSecurityControls(policy, teamServerFeatureConfig?.Features?.Assess);

            // The object returned here, not necessarily the one built above, is what GetPolicy
            // caches and returns.
            return _rulesHelper.ApplyConfigurationToPolicy(policy);
        }
    }
}
