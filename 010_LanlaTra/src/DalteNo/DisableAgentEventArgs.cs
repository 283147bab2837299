using System;

namespace DalteNo
{
    /// <summary>
    /// <see cref="EventArgs"/> used when requesting popping up the
    /// Enable/Disable Agent notification.
    /// </summary>
    public class DisableAgentEventArgs : EventArgs
    {
        /// <summary>
        /// The reason for disabling the agent.  (Can be null.)
        /// </summary>
        public string Reason { get; init; }
    }
}
