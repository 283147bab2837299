using System.Collections.Immutable;
using DalteNo.Telemetry;
using DalteNo.TeamServerMessages.Enums;
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.Utilities;
using DalteNo.Web.ResourceProvider;
using LanlaTra.Configuration;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Protect.Rules;
using static LanlaTra.Instrumentation.Policy.Dataflow.ProtectType;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// AddAssessSecurityControls changes the policy it is given, while ApplyConfigurationToPolicy
    /// returns a new filtered policy, so the caller must keep the returned value.
    /// </summary>
    public interface ITeamServerRulesHelper
    {
        /// <summary>
        /// Adds the provided assess rules to the provided policy based on the assess configuration.
        /// </summary>
        /// <param name="policy">The policy to add the rules to.</param>
        /// <param name="assessFeatures">Metadata about which assess security controls are enabled.</param>
        void AddAssessSecurityControls(AgentPolicy policy, AssessFeatures assessFeatures);

        /// <summary>
        /// Filters the rules in the policy based on what the current configuration disables.
        /// </summary>
        /// <param name="policy">The policy to apply the configuration for.</param>
        /// <returns>A new policy with the filtered rules</returns>
        AgentPolicy ApplyConfigurationToPolicy(AgentPolicy policy);
    }
}
