using DalteNo.Product.Protect;

namespace LanlaTra.Telemetry.Data.Getters
{
    /// <summary>
    /// Reads the agent-lib experiment state
    /// </summary>
    public class AgentLibExperimentGetter
    {
        private readonly IAgentLibExperiment _agentLibExperiment;

        public AgentLibExperimentGetter(IAgentLibExperiment agentLibExperiment)
        {
            _agentLibExperiment = agentLibExperiment;
        }

        /// <summary>
        /// Indicates if agent-lib was used.
        /// </summary>
        public bool IsEnabled => _agentLibExperiment.IsEnabled;
    }
}
