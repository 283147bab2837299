using System;

namespace DalteNo
{
    /// <summary>
    /// Publishes communications for disabling the agent.
    /// </summary>
    public interface IDisableAgentPublisher
    {
        /// <summary>
        /// Invoked when the agent is requesting to be disabled.
        /// </summary>
        event EventHandler<DisableAgentEventArgs> AgentDisableRequested;

        /// <summary>
        /// Requests to disable the agent due to the specified reason.
        /// </summary>
        void DisableAgent(string reason);
    }
}
