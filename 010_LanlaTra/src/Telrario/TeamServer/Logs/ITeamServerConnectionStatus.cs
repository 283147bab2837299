/*
 * Receives connection events: connected, disconnected with an error message and response code, and
 * request errors.
 */
namespace Telrario.TeamServer.Logs
{
    public interface ITeamServerConnectionStatus
    {
        void TeamServerConnected();
        void TeamServerDisconnected(string errorMessage, int responseCode);
        void RequestError(string errorMessage);
    }
}
