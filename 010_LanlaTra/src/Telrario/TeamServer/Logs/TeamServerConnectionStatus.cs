/*
 * Reports Telrario connection events to the shared communication logger: request errors at debug
 * level, connects and disconnects at info level.
 */
using DalteNo.Logs;
using Telrario.TeamServer.Interfaces;
using NLog;

namespace Telrario.TeamServer.Logs
{
	public class TeamServerConnectionStatus : ITeamServerConnectionStatus
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("WellKnown.Communication");

		public void RequestError(string errorMessage)
		{
			Logger.Debug(() => "||            Telrario request error: " + errorMessage);
		}

		public void TeamServerConnected()
		{
			Logger.Info(() => "||            Telrario connected");
		}

		public void TeamServerDisconnected(string errorMessage, int responseCode)
		{
			// The message is built inside the lambda, so the string is formatted only if the
			// logger asks for it.
			Logger.Info(() => $"||            Telrario disconnected {responseCode}: {errorMessage}");
		}
	}
}
