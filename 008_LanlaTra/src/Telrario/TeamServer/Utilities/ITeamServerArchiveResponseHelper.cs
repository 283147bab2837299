/*
 * Judges from a status code, nullable success flag and server messages whether a response counts
 * as archived.
 */
using System.Collections.Generic;
using System.Net;


namespace Telrario.TeamServer.Utilities
{
	public interface ITeamServerArchiveResponseHelper
	{
		bool IsValidArchivedResponse( HttpStatusCode statusCode, bool? teamServerSuccess, IList< string > teamServerMessages );
	}
}
