/*
 * Lets components ask for the agent to be disabled by raising an event that carries a reason to
 * whoever subscribed through AgentDisableRequested.
 */
using System;

namespace DalteNo.Processing;

public class DisableAgentEventArgs : EventArgs
{
    public string Reason { get; init; }
}

public class DisableAgentPublisher : IDisableAgentPublisher
{
    private event EventHandler<DisableAgentEventArgs> OnAgentDisableRequested;

    public event EventHandler<DisableAgentEventArgs> AgentDisableRequested
    {
        add => OnAgentDisableRequested += value;
        remove => OnAgentDisableRequested -= value;
    }

    /// <summary>
    /// With no subscribers the null-conditional call does nothing; otherwise the handlers run
    /// synchronously on the caller's thread.
    /// </summary>
    public void DisableAgent(string reason) => OnAgentDisableRequested?.Invoke(this, new DisableAgentEventArgs { Reason = reason });
}
