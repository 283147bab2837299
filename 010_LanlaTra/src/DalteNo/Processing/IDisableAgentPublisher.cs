using System;

namespace DalteNo.Processing
{
    public interface IDisableAgentPublisher
    {
        /// <summary>
        /// Raised when a sensor asks for the agent to be disabled, with the reason in the event
        /// args.
        /// </summary>
        event EventHandler<DisableAgentEventArgs> AgentDisableRequested;

        /// <summary>
        /// Informs the processor that a sensor has requested a disable the current agent.
        /// </summary>
        void DisableAgent(string reason);
    }
}
