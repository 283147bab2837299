/*
 * Callbacks that report a connection made, a connection lost with a message and response code, or
 * a request error.
 */
namespace Telrario.TeamServer4
{
    public interface ITeamServerConnectionStatus
    {
        void TeamServerConnected();
        void TeamServerDisconnected(string errorMessage, int responseCode);
        void RequestError(string errorMessage);
    }
}
