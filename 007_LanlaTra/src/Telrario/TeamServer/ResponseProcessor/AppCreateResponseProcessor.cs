/*
 * Turns a team server reply to an application-creation request into a new status on the app and,
 * on success, the settings the reply carries. Process branches on the reply status, and only a
 * successful reply with a body is deserialized. A body that reports success goes to
 * UpdateAppWithTeamServerResponse, which first passes any reactions through ProcessReactions. A
 * DISABLE reaction marks the app MetadataError and withholds the settings; otherwise the app takes
 * the endorsed session ID and becomes ShouldBeAnalyzed. Failure paths log, set AppCreateFailed or
 * Archived, and return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ServerStartup;
using NLog;

namespace Telrario.TeamServer.ResponseProcessor
{
    public class AppCreateResponseProcessor : IAppCreateResponseProcessor
    {
        /// <summary>
        /// One static logger, shared by every instance and by the static helpers below.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AppCreateResponseProcessor));

        /**
         * Analyzes the response from the teamserver to determine what was received.  This logic will set
         * the app status and associated session.
         */
        public AppCreationSettings Process(SensorsApplicationInfo app, TeamServerResponse tsResponse)
        {
            switch (tsResponse.Status)
            {
                // Only a successful status carries the registration body; only this case parses
                // the response.
                case ResponseStatus.Success:
                    // Every branch that falls out of the try assigns msg, so the shared error
                    // handling after the catch always has text to log.
                    string msg;
                    try
                    {
                        var responseBody = tsResponse.ResponseBody;

                        // A successful status with no body returns null without logging and leaves
                        // app.Status unchanged.
                        if (responseBody == null)
                        {
                            return null;
                        }

                        var appCreateResponse =
                            JsonUtil.DeserializeObject<AppCreateResponse>(responseBody);

                        // A null deserialization result is reported as an empty response and ends
                        // as AppCreateFailed.
                        if (appCreateResponse == null)
                        {
                            msg = "An empty application creation response was returned by Telrario.";
                        }
                        else if (!appCreateResponse.Success)
                        {
                            msg = $"An unsuccessful application creation response was returned by Telrario for '{app.AppName}'";

                            // The null-conditional makes a missing list compare false, so no
                            // suffix is added. With messages ["a","b"] the suffix is " (Messages:
                            // 'a', 'b')".
                            if (appCreateResponse.Messages?.Count > 0)
                            {
                                var messages = string.Join(", ", appCreateResponse.Messages.Select(x => $"'{x}'"));
                                msg += $" (Messages: {messages})";
                            }
                        }
                        else
                        {
                            // A false result means a DISABLE reaction left the app in
                            // MetadataError. The method returns null there without falling
                            // through, so that status is not overwritten with AppCreateFailed.
                            if (UpdateAppWithTeamServerResponse(app, appCreateResponse))
                            {
                                return appCreateResponse.Settings;
                            }

                            return null;
                        }
                    }
                    catch (Newtonsoft.Json.JsonException jsonEx)
                    {
                        // Formatting the exception object writes its full ToString output,
                        // including the stack trace, into the log line.
                        msg = string.Format("Could not deserialize AppCreate response for '{0}'. Error: {1}",
                            app.AppName, jsonEx);
                    }

                    Logger.Error(msg);
                    // Reached by an empty response, an unsuccessful response or a JSON error.
                    app.Status = ApplicationStatus.AppCreateFailed;

                    return null;
                case ResponseStatus.AppArchived:
                    Logger.Info(
                        $"Telrario returned AppArchived for application '{app.PhysicalPath}'. This agent will not send further data for this application until the agent or server is restarted.");

                    app.Status = ApplicationStatus.Archived;
                    return null;
                // Every status not handled above counts as a failed registration.
                default:
                    Logger.Error(
                        $"AppCreate request failed for application '{app.AppName}'. The agent will not send further data for this application until the agent or server is restarted.");

                    app.Status = ApplicationStatus.AppCreateFailed;
                    return null;
            }
        }

        /**
         * Place holder method for better processing of the response.
         */
        private static bool UpdateAppWithTeamServerResponse(SensorsApplicationInfo app, AppCreateResponse appCreateResponse)
        {
            // Process reactions
            if (appCreateResponse.Reactions != null)
            {
                // Every reaction is logged, and msg only holds text if a DISABLE was seen. The
                // status check afterwards is what decides whether the app is rejected.
                ProcessReactions(app, appCreateResponse.Reactions, out string msg);
                if (app.Status == ApplicationStatus.MetadataError)
                {
                    Logger.Warn(msg);
                    return false;
                }
            }

            // Set only on accepted responses, using local time.
            app.AppActivityLastUpdate = DateTime.Now;

            // always override the app's session ID
            app.EndorsedSessionId = appCreateResponse.Settings?.Assess?.EndorsedSessionId;

            app.Status = ApplicationStatus.ShouldBeAnalyzed;

            // The lambda overload builds the message only when Info logging is enabled.
            Logger.Info(() => $"Handled application creation response. Current session for '{app.AppName}' is {app.EndorsedSessionId ?? "<null>"}. Application status is now {app.Status}.");

            return true;
        }

        private static void ProcessReactions(SensorsApplicationInfo app, IList<Reaction> reactions, out string errorMessage)
        {
            // Text from several DISABLE reactions is concatenated, one sentence after another.
            errorMessage = string.Empty;
            for (int i = 0; i < reactions.Count; i++)
            {
                Reaction reaction = reactions[i];
                // The reaction's level affects only logging. The DISABLE check below runs even
                // when logging for that reaction is disabled.
                LoggingLevel level = ConvertLogLevel(reaction.Level);

                var messageString = $"AppCreate Reaction Operation:'{reaction.Operation}' Message:'{reaction.Message}'.";

                switch (level)
                {
                    case LoggingLevel.Error:
                        Logger.Error(messageString);
                        break;
                    case LoggingLevel.Warning:
                        Logger.Warn(messageString);
                        break;
                    case LoggingLevel.Info:
                        Logger.Info(messageString);
                        break;
                    case LoggingLevel.Debug:
                        Logger.Debug(messageString);
                        break;
                    case LoggingLevel.Verbose:
                        Logger.Trace(messageString);
                        break;
                    case LoggingLevel.LoggingDisabled:
                        break;
                }

                // Later reactions are still logged after a DISABLE, and the status stays
                // MetadataError.
                if (reaction.Operation == Operation.DISABLE)
                {
                    errorMessage = errorMessage + "DISABLE Operation received for application:'" + app.AppName
                            + "'. Message:'" + reaction.Message + "'.";
                    app.Status = ApplicationStatus.MetadataError;
                }
            }
        }

        /// <summary>
        /// Maps the server's log level names onto the agent's levels. TRACE becomes Verbose, and
        /// any unlisted value falls back to Warning, the same as WARN.
        /// </summary>
        public static LoggingLevel ConvertLogLevel(TeamServerLogLevel level)
        {
            switch (level)
            {
                case TeamServerLogLevel.DEBUG:
                    return LoggingLevel.Debug;
                case TeamServerLogLevel.DISABLED:
                    return LoggingLevel.LoggingDisabled;
                case TeamServerLogLevel.ERROR:
                    return LoggingLevel.Error;
                case TeamServerLogLevel.INFO:
                    return LoggingLevel.Info;
                case TeamServerLogLevel.TRACE:
                    return LoggingLevel.Verbose;
                case TeamServerLogLevel.WARN:
                    return LoggingLevel.Warning;
                default:
                    return LoggingLevel.Warning;
            }
        }
    }
}
