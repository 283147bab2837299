namespace NordaRel
{
    /// <summary>
    /// Notifications about TS communication.
    /// </summary>
    public interface ITeamServerConnectionStatus
    {
        /// <summary>
        /// We have now connected to TS.
        /// </summary>
        void TeamServerConnected();

        /// <summary>
        /// We are disconnected from TS.
        /// </summary>
        void TeamServerDisconnected(string errorMessage, int responseCode);

        /// <summary>
        /// The latest request encountered an error.
        /// </summary>
        void RequestError(string errorMessage);
    }
}
