using DalteNo.CommonConfig;

namespace Telrario.LocalClient
{
	using DalteNo.Logs;
	using Telrario.TeamServer.Logs;

	/// <summary>
	/// Logging implementation when the agent lives in a site extension (or local mode).
	/// </summary>
	public class WriteTeamServerRequestLogToNormalLog : ITeamServerRequestLog
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="WriteTeamServerRequestLogToNormalLog"/> class.
		/// Sets the logger log level.
		/// </summary>
		/// <param name="config">the agent config</param>
		public WriteTeamServerRequestLogToNormalLog(IConfig config)
		{
			// Read from config on every construction; the level is not cached elsewhere, so a
			// later change only takes effect through UpdateTeamServerLoggingRequestLog.
			var agentLoggerSeverity = config.GetStringValue("agent.logger.level");
			// The comparison below assumes more verbose levels compare greater, so DEBUG and any
			// finer level enable expected responses.
			var logLevel = Logging.ParseLogLevel(agentLoggerSeverity);

			// we log errors and above when agent is at info or below
			// meaning we suppress the team server when the agent log level is, say, warn or error
			this.ShouldLogExpectedResponses = logLevel >= LoggingLevel.Debug;

			// we always log the unexpected responses
			this.ShouldLogUnexpectedResponses = true;
		}

		/// <summary>
		/// Indicates if we should log expected responses from Team Server
		/// </summary>
		public bool ShouldLogExpectedResponses { get; private set; }

		/// <summary>
		/// Indicates if we should log unexpected responses from Team Server
		/// </summary>
		public bool ShouldLogUnexpectedResponses { get; private set; }

		/// <summary>
		/// Write the message to the agent log as a <see cref="LoggingLevel.ERROR"/>
		/// </summary>
		/// <param name="logMessage">Log message.</param>
		public void LogError(string logMessage)
		{
			Logging.LogError("AzureTeamServerLog - " + logMessage);
		}

		/// <summary>
		/// Write the message to the agent log.
		/// since this message is likely to spam at the debug level, we write it at DEBUG
		/// </summary>
		/// <param name="logMessage">Log message.</param>
		public void LogExpectedResponse(string logMessage)
		{
			// The lambda defers building the string, so the concatenation is only paid when debug
			// output is actually written.
			Logging.LogDebug(() => "AzureTeamServerLog - " + logMessage);
		}

		/// <summary>
		/// Write the message to the agent log.
		/// This is usually an error
		/// </summary>
		/// <param name="logMessage">Log message.</param>
		public void LogUnexpectedResponse(string logMessage)
		{
			// Unexpected responses go out at error level, so they still appear when the agent log
			// is set to warn or error.
			Logging.LogError( "AzureTeamServerLog - " + logMessage);
		}

		/// <summary>
		/// call this to update the agent logging level
		/// </summary>
		/// <param name="config">the new config</param>
		internal void UpdateTeamServerLoggingRequestLog(IConfig config)
		{
			// Must apply the same rule as the constructor; if the two drift apart, a refreshed
			// config would change which replies get logged.
			var loggerSeverity = config.GetStringValue("agent.logger.level");
			var logLevel = Logging.ParseLogLevel(loggerSeverity);

			// we log errors and above when agent is at info or below
			// meaning we suppress the team server when the agent log level is, say, warn or error
			this.ShouldLogExpectedResponses = logLevel >= LoggingLevel.Debug;

			// we always log the unexpected responses
			this.ShouldLogUnexpectedResponses = true;
		}
	}
}
