/*
 * Writes a debug line with a request's fate, application name and rule id; a null Application
 * leaves the name empty.
 */
using DalteNo.Logs;
using Telrario.TeamServer.Requests;

namespace Telrario.TeamServer.Logs
{
	public class ClientLogger : IClientLogger
	{
		public void LogTraceFate(TeamServerBaseRequest request, string ruleId)
		{
			Logging.GlobalLogger.Debug("ClientLogger.LogTraceFate: fate=" + request.Fate + ",app=" + request.Application?.AppName + ",ruleId=" + ruleId);
		}
	}
}
