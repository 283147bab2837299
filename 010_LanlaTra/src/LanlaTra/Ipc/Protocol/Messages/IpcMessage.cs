using System;

namespace LanlaTra.Ipc.Protocol.Messages
{
    /// <summary>
    /// A message carried in one frame of the IPC channel; every message names its id.
    /// </summary>
    public abstract class IpcMessage
    {
        protected IpcMessage(Guid messageId)
        {
            MessageId = messageId;
        }

        public Guid MessageId { get; }
    }
}
