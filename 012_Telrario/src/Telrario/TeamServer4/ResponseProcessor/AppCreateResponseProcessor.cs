/*
 * Turns a server reply to an application-create request into state on the application object. On a
 * success status it deserializes the body and logs each reaction at its mapped level. If a Disable
 * reaction left the app in NoAnalysis, it stops there; otherwise it records the creation settings,
 * the endorsed session id and Account status. An AppArchived status switches the app Off, while
 * other failures and unreadable JSON log the error and set Error status. The errorMessage out
 * parameter carries any accumulated text back to the caller.
 */
using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using NLog;

namespace Telrario.TeamServer4.ResponseProcessor
{
	/// <summary>
	/// 	Processes the response from an App Create Request
	/// </summary>
	public static class AppCreateResponseProcessor
	{
		/// <summary>
		/// 	Update appInfo with the response from the App Create Request
		/// </summary>
		/// <param name="app">Request.Application</param>
		/// <param name="tsResponse">TeamServerResponse object</param>
		/// <param name="errorMessage">The generated human readable description of any error returned by the request</param>
		/// <returns>True if the request was successful and app attributes were updated</returns>
		public static bool UpdateAppWithTeamServerResponse(IRequestApplicationInfo app, TeamServerResponse tsResponse, out string errorMessage)
		{
			errorMessage = string.Empty;

			// A success status only means the exchange worked; the body's own Success flag decides
			// below whether the app is updated.
			if (tsResponse.Status == ResponseStatus.Success)
			{
				try
				{
					var appCreateResult = JsonUtil.DeserializeObject<AppCreateResponse>(tsResponse.ResponseBody);

					if (appCreateResult.Success)
					{
						if (appCreateResult.Reactions != null)
						{
							// This overwrites errorMessage, which afterwards holds only Disable
							// text, or is empty.
							ProcessReactions(app, appCreateResult.Reactions, out errorMessage);

							// Check if app was disabled
							if (app.Status == ApplicationStatus.NoAnalysis)
							{
								// Leaves the app in NoAnalysis and skips the error log and the
								// Error status below.
								return false;
							}
						}

						// Local time, not UTC.
						app.AppActivityLastUpdate = DateTime.Now;
						app.CreationSettings = appCreateResult.Settings;
						// Null when Settings or Assess is missing from the reply.
						app.EndorsedSessionId = appCreateResult.Settings?.Assess?.EndorsedSessionId;
						app.Status = ApplicationStatus.Account;

						Logging.LogInfo(generator: () => $"Handled application creation response. Current session for '{app.AppName}' is {app.EndorsedSessionId ?? "<null>"}. Application status is now {app.Status}.");

						return true;
					}
				}
				catch(Newtonsoft.Json.JsonException ex)
				{
					// Falls through to the shared error log and the Error status below.
					errorMessage = $"Could not deserialize AppCreate response for {app.AppName}. Error: {ex}";
				}
			}
			else
			{
				if (tsResponse.Status == ResponseStatus.AppArchived)
				{
					app.Status = ApplicationStatus.Off;
					Logging.LogInfo("TeamServer returned AppArchived for application '" + app.PhysicalPath + "'. This agent will not send further data for this application until the agent or server is restarted.");
					return false;
				}
				errorMessage = "Teamserver AppCreated failed for application ["+ app.AppName + "]. The agent will not send further data for this application until the agent or server is restarted.";
			}

			// Reached on a JSON error, on a non-archived failure status, or when the body's
			// Success is false, which logs an empty message.
			Logging.LogError(errorMessage);
			app.Status = ApplicationStatus.Error;
			return false;
		}

		/// <summary>
		/// Walks every reaction in order, logging it and checking for a Disable operation. A level
		/// outside the five handled cases is not logged, but its Disable check still runs.
		/// </summary>
		private static void ProcessReactions(IRequestApplicationInfo app, IList<Reaction> reactions, out string errorMessage)
		{
			errorMessage = string.Empty;
			for (int i = 0; i < reactions.Count; i++)
			{
				var reaction = reactions[i];

				// Log the reaction message
				var level = Logging.ConvertLogLevel(reaction.Level);
				var message = $"AppCreate Reaction Operation:'{reaction.Operation}' Message:'{reaction.Message}'.";

				switch (level)
				{
					case LoggingLevel.Error:
						Logging.GlobalLogger.Error(message);
						break;
					case LoggingLevel.Warn:
						Logging.GlobalLogger.Warn(message);
						break;
					case LoggingLevel.Info:
						Logging.GlobalLogger.Info(message);
						break;
					case LoggingLevel.Debug:
						Logging.GlobalLogger.Debug(message);
						break;
					case LoggingLevel.Trace:
						Logging.GlobalLogger.Trace(message);
						break;
				}

				if (reaction.Operation == Operation.Disable)
				{
					// Several Disable reactions concatenate their messages into one string.
					errorMessage += "DISABLE Operation received for application:'" + app.AppName + "'. Message:'" + reaction.Message + "'.";

					// NoAnalysis indicates that the app must not be traced
					app.Status = ApplicationStatus.NoAnalysis;
				}
			}
		}
	}
}
