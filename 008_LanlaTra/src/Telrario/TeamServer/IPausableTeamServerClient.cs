/*
 * Lets a client be told to pause communication, given an HTTP status code and error message.
 */
using System.Net;


namespace Telrario.TeamServer
{
    public interface IPausableTeamServerClient
    {
        void PauseCommunication( HttpStatusCode responseCode, string errorMessage );
    }
}
