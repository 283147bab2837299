using System.Linq;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Service;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// Returns the concrete builder from each Add call so calls can be chained. Build returns a new
    /// policy each time, so later Add calls do not change a policy that was already built.
    /// </summary>
    public interface IAgentPolicyBuilder
    {
        /// <summary>
        /// Adds assessment rules to the policy builder from policy XML content.
        /// </summary>
        /// <param name="policyXml">The raw XML to parse the rules from.</param>
        /// <returns>self</returns>
        AgentPolicyBuilder AddAssessRulesFromXml(string policyXml);

        /// <summary>
        /// Adds the protect rules to the policy.
        /// </summary>
        /// <returns>self</returns>
        AgentPolicyBuilder AddProtectRules();

        /// <summary>
        /// Creates a new instance of <see cref="AgentPolicy"/> with the provided rules added to it.
        /// </summary>
        /// <returns>A new instance of <see cref="AgentPolicy"/> with the provided rules added to it.</returns>
        AgentPolicy Build();
    }
}
