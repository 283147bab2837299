namespace LanlaTra.Utilities
{
    /// <summary>
    /// The type number is written in the message header; SendMessage returns without waiting while
    /// GetResponseBytesFromService blocks until the service replies.
    /// </summary>
    public interface INamedPipeClient
    {
        /// <summary>
        /// The client sends message that has the header with <see cref="MessageDTM"/> type.
        /// but it doesn't waits for response from the service
        /// </summary>
        void SendMessage(int type, byte[] messageBytes);

        /// <summary>
        /// The client sends message that has the header with <see cref="MessageDTM"/> type,
        /// waits for the response from the service and returns the result in a <see cref="MessageDTM"/> object
        /// </summary>
        /// <returns><see cref="MessageDTM"/> instance from the server</returns>
        byte[] GetResponseBytesFromService(int type, byte[] messageBytes);
    }
}
