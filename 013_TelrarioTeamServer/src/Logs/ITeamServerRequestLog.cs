namespace Telrario.TeamServer.Logs
{
    /// <summary>
    /// The Should* flags let callers skip building log messages that would be discarded.
    /// </summary>
    public interface ITeamServerRequestLog
    {
        /// <summary>
        /// Should the team server log whenever it receives an "expected" response?
        /// </summary>
        bool ShouldLogExpectedResponses { get; }

        /// <summary>
        /// Should the team server log whenever it receives an "unexpected" response?
        /// </summary>
        bool ShouldLogUnexpectedResponses { get; }

        /// <summary>
        /// Logs an "expected" response
        /// </summary>
        void LogExpectedResponse(string logMessage);
        
        /// <summary>
        /// Logs an "unexpected" response
        /// </summary>
        void LogUnexpectedResponse(string logMessage);

        /// <summary>
        /// Logs an error
        /// </summary>
        void LogError(string logMessage);
    }
}
