using LanlaTra.Instrumentation.Policy.Protect;

namespace LanlaTra.Instrumentation.Policy
{
    using DalteNo.TeamServerMessages;
    using Dataflow;
    using DalteNo.Model;

    /// <summary>
    /// Helpers that finish off a parsed policy using client settings and configuration.
    /// </summary>
    public interface ITeamServerRulesHelper
    {
        /// <summary>
        /// Must call after parsing the policy within the level defined by  <see cref="AgentPolicy"/>.  This is
        /// only actionable for assess, but adds in knowledge about the client.  The security controls are required
        /// for proper analysis by the agent - <see cref="SigRulesPolicy.IsUsingClientSecurityControls"/>
        /// </summary>
        void AddAssessSecurityControls(AgentPolicy policy, AssessFeatures assessFeatures);

        /// <summary>
        /// Returns the policy with configuration applied; callers should use the policy that is
        /// returned.
        /// </summary>
        AgentPolicy ApplyConfigurationToPolicy(AgentPolicy policy);
    }

    /// <summary>
    /// Describes an assess rule for reporting purposes.
    /// </summary>
    public interface IAssessRuleInfo
    {
        string MethodSignature { get; }

        SensorEventType AssessEventType { get; }

        string AssessEventTypeDescription { get; }
        string AssessSourceDescription { get; }
        string AssessTargetDescription { get; }
    }

    /// <summary>
    /// Turns policy XML into a SigRulesPolicy.
    /// </summary>
    public interface IPolicyParser
    {
        SigRulesPolicy Parse(string policyXml);
    }

    /// <summary>
    /// Loads the policy text that the agent ships with.
    /// </summary>
    public interface IPolicyResourceHelper
    {
        string GetPolicyContent();
    }
}
