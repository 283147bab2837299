namespace LanlaTra
{
	using DalteNo.Logs;
	using Telrario.TeamServer;

	using NLog;

	/// <summary>
	/// Implements <see cref="ITeamServerConnectionStatus" /> to log team server connection changes.
	/// </summary>
	public class LogConnectionStatusToCommunicationLog : ITeamServerConnectionStatus
	{
		/// <summary>
		/// All connection changes go to the shared communication logger, not to a per-class logger.
		/// </summary>
		private static readonly ILogger Logger = NLogManager.CreateLogger("WellKnown.Communication");

		/// <inheritdoc />
		public void RequestError(string errorMessage)
		{
			// Request errors are logged at Debug level and connect or disconnect changes at Info,
			// so single failed requests stay quiet unless debug logging is enabled.
			Logger.Debug(() => "||            Telrario request error: " + errorMessage);
		}

		/// <inheritdoc />
		public void TeamServerConnected()
		{
			Logger.Info(() => "||            Telrario connected");
		}

		/// <inheritdoc />
		public void TeamServerDisconnected(string errorMessage, int responseCode)
		{
			// Example: a 401 response with "Unauthorized" logs "Telrario disconnected 401:
			// Unauthorized".
			Logger.Info(() => string.Format("||            Telrario disconnected {0}: {1}", responseCode, errorMessage));
		}
	}
}
