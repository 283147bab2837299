using System.Net;

namespace Telrario.TeamServer
{
    /// <summary>
    /// Interface implemented by any new communication type that needs to communicate wtih TS.
    /// </summary>
    public interface IPausableTeamServerClient
    {
        /// <summary>
        /// Pause communication with the TeamServer indefinitely
        /// </summary>
        /// <param name="responseCode">The http response code that triggered the pause</param>
        /// <param name="errorMessage">The error message that caused this communication pause</param>
        void PauseCommunication(HttpStatusCode responseCode, string errorMessage);
    }

    /// <summary>
    /// Interface implemented by any communication client that wants to be notified when 
    /// the communication with the TeamServer fails.
    /// </summary>
    public interface IPausableTeamServerClientNotifier
    {
        /// <summary>
        /// Register a client for notification
        /// </summary>
        /// <param name="pausableClient">The client</param>
        void AddClient(IPausableTeamServerClient pausableClient);

        /// <summary>
        /// Pause all registered clients
        /// </summary>
        /// <param name="source">Source client that triggered the notification.</param>
        /// <param name="responseCode">The http response code that triggered the pause</param>
        /// <param name="errorMessage">The error message that caused this communication pause</param>
        void PauseClients(IPausableTeamServerClient source, HttpStatusCode responseCode, string errorMessage); 
    }
}
