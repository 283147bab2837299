/*
 * Raises AgentDisableRequested with the caller's reason; with no subscribers the request is
 * silently dropped.
 */
using System;

namespace DalteNo.Processing
{
    public class DisableAgentEventArgs : EventArgs
    {
        public string Reason { get; init; }
    }

    public class DisableAgentPublisher : IDisableAgentPublisher
    {
        public event EventHandler<DisableAgentEventArgs> AgentDisableRequested;

        public void DisableAgent(string reason)
        {
            // The local copy keeps an unsubscribe between the check and the call from causing a
            // null invocation.
            var eventHandler = AgentDisableRequested;
            eventHandler?.Invoke(this, new DisableAgentEventArgs { Reason = reason });
        }
    }
}
