/*
 * Decides from the HTTP status code, a nullable success flag and the server messages whether a
 * response validly signals archiving.
 */
using System.Collections.Generic;
using System.Net;

namespace Telrario.TeamServer.Utilities
{
    public interface ITeamServerArchiveResponseHelper
    {
        bool IsValidArchivedResponse(HttpStatusCode statusCode, bool? teamServerSuccess, IList<string> teamServerMessages);
    }
}
