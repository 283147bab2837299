namespace Telrario.TeamServer.Logs
{
    public interface ITeamServerRequestLog
    {
        bool ShouldLogExpectedResponses { get; }
        bool ShouldLogUnexpectedResponses { get; }
        void LogExpectedResponse(string logMessage);
        void LogUnexpectedResponse(string logMessage);
        void LogError(string logMessage);
    }
}
