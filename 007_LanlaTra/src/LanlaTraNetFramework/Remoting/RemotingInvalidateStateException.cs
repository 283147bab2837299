using System;

namespace LanlaTraNetFramework.Remoting
{
    /// <summary>
    /// A message could not be rebuilt on this side of the application domain boundary.
    /// </summary>
    [Serializable]
    public class RemotingInvalidateStateException : Exception
    {
        public RemotingInvalidateStateException(string message) : base(message)
        {
        }
    }
}
