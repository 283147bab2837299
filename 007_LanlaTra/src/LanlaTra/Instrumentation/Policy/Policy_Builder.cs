/*
 * Declares a policy builder whose add steps return the concrete builder for chaining before Build,
 * plus the RuleType enumeration.
 */
using LanlaTra.Instrumentation.Policy.Protect;

namespace LanlaTra.Instrumentation.Policy
{
    using System.Data.SqlTypes;

    public interface IAgentPolicyBuilder
    {
        AgentPolicyBuilder AddAssessRulesFromXml(string policyXml);
        AgentPolicyBuilder AddProtectRules();
        AgentPolicy Build();
    }    

    public enum RuleType
    {
        /// <summary>
        /// Default
        /// </summary>
        None,

        Assessment,
        Inventory,
        Protect,

    }
}
