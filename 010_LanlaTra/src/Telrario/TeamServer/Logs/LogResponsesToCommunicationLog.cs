/*
 * Writes request and response text to the logger named WellKnown.Communication, with expected
 * responses at Debug and errors and unexpected responses at Error.
 */
using DalteNo.Logs;
using NLog;

namespace Telrario.TeamServer.Logs
{
	// ReSharper disable once InconsistentNaming
	public class LogResponsesToCommunicationLog : ITeamServerRequestLog
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("WellKnown.Communication");

		/// <summary>
		/// Follows the Debug level, so callers can skip building expected-response text that would
		/// be discarded.
		/// </summary>
		public bool ShouldLogExpectedResponses => Logger != null && Logger.IsDebugEnabled;

		public bool ShouldLogUnexpectedResponses => true;

		public void LogError(string logMessage)
		{
			Logger?.Error(logMessage);
		}

		public void LogExpectedResponse(string logMessage)
		{
			Logger?.Debug(logMessage);
		}

		public void LogUnexpectedResponse(string logMessage)
		{
			Logger?.Error(logMessage);
		}
	}
}
