/*
 * Contract pairing a DisableAgent call with an event for disable requests.
 */
using System;

namespace DalteNo.Processing
{
    public interface IDisableAgentPublisher
    {
        void DisableAgent(string reason);
        event EventHandler<DisableAgentEventArgs> AgentDisableRequested;
    }
}
