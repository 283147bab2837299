using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ServerStartup;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages;

namespace Telrario.TeamServer.ResponseProcessor
{
    /// <summary>
    /// Processes the response of the app creation request.
    /// </summary>
    public class AppCreateResponseProcessor : IAppCreateResponseProcessor
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AppCreateResponseProcessor));

        /// <summary>
        /// Handles the response from Teamserver based on the result.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="tsResponse"></param>
        /// <returns></returns>
        public AppCreationSettings Process(SensorsApplicationInfo app, TeamServerResponse tsResponse)
        {
            switch (tsResponse.Status)
            {
                //deserialize the json response into an appcreate response then convert it into an app creation settings object. Invalid json must be handled so its not thrown later.
                case ResponseStatus.Success:
                    {
                        //if there is no response body, there is nothing to handle.
                        if (tsResponse.ResponseBody == null)
                        {
                            // With no body there is nothing to parse, and the application status
                            // is left exactly as it was, with no failure recorded.
                            return null;
                        }

                        // Assigned on every path that falls out of the try block, so the shared
                        // log-and-fail step below it always has a message.
                        string errorMessage;

                        //else try to deserialize it
                        try
                        {
                            //status success means there is a response body to handle.
                            var appCreateResponse = JsonUtil.DeserializeObject<AppCreateResponse>(tsResponse.ResponseBody);

                            //if application info is null for some reason, report it.
                            //we only need to handle the information if succeeded is true
                            if (appCreateResponse == null)
                            {
                                errorMessage = "An empty application creation response was returned by Telrario.";
                            }
                            else if (appCreateResponse.Success == true)
                                return UpdateAppWithTeamServerResponse(app, appCreateResponse) ? appCreateResponse.Settings : null;
                            else
                            {
                                //if success is false for some reason, report it.
                                errorMessage = $"An unsuccessful application creation response was returned by Telrario for '{app.AppName}'";
                                // The null-conditional makes a missing list compare as false, so a
                                // null Messages list adds no suffix.
                                if (appCreateResponse.Messages?.Count > 0)
                                {
                                    // Each message is quoted and the list comma-joined, for
                                    // example ['a', 'b'] yields " (Messages: 'a', 'b')".
                                    errorMessage += $" (Messages: {string.Join(", ", appCreateResponse.Messages.Select(x => $"'{x}'"))})";
                                }
                            }
                        }
                        catch (JsonException e)
                        {
                            // Only JsonException is caught here; any other exception thrown while
                            // parsing still reaches the caller.
                            errorMessage = $"Could not deserialize AppCreate response for '{app.AppName}'. Error: {e}";
                        }
                        Logger.Error(errorMessage);
                        // Every failure path of a Success response ends here, so a null,
                        // unsuccessful or unparsable body all mark the application
                        // AppCreateFailed.
                        app.Status = ApplicationStatus.AppCreateFailed;
                        break;
                    }

                default:
                    switch (tsResponse.Status)
                    {
                        // Archived is kept apart from AppCreateFailed, and this branch returns
                        // before the shared failure status below can overwrite it.
                        case ResponseStatus.AppArchived:
                            app.Status = ApplicationStatus.Archived;
                            Logger.Info($"Telrario returned AppArchived for application '{app.PhysicalPath}'. This agent will not send further data for this application until the agent or server is restarted.");
                            return null;

                        default:
                            Logger.Error($"AppCreate request failed for application '{app.AppName}'. The agent will not send further data for this application until the agent or server is restarted.");
                            break;
                    }
                    // Every status other than Success and AppArchived lands here.
                    app.Status = ApplicationStatus.AppCreateFailed;
                    break;
            }

            return null;
        }

        /// <summary>
        /// This function returns true or false depending on if the application has changed its status during the reactions processing.
        /// </summary>
        /// <param name="app">An <see cref="SensorsApplicationInfo"/> object that has information about the application creation.</param>
        /// <param name="appCreateResponse">An <see cref="AppCreateResponse"/>object that has information about the application creation.</param>
        /// <returns></returns>
        private static bool UpdateAppWithTeamServerResponse(SensorsApplicationInfo app, AppCreateResponse appCreateResponse)
        {
            #region Reactions to this response
            //if there are reactions to this response - log and/or process its response
            if (appCreateResponse.Reactions != null)
            {
                // Reactions run before the status is set, so a DISABLE reaction can leave
                // MetadataError for the check that follows.
                ProcessReactions(app, appCreateResponse.Reactions, out string errorMessage);
                switch (app.Status)
                {
                    case ApplicationStatus.MetadataError:
                        Logger.Warn(errorMessage);
                        // Returning early skips the timestamp, the session and the
                        // ShouldBeAnalyzed status, so the application stays in MetadataError.
                        return false;
                }
            }
            #endregion

            //set the datetime for when this app was created
            app.AppActivityLastUpdate = DateTime.Now;

            // Any null along the Settings and Assess path clears the stored session instead of
            // keeping an older one.
            app.EndorsedSessionId = appCreateResponse.Settings?.Assess?.EndorsedSessionId;

            #region Set Status
            //continue to set the status of the response handler AFTER processing reactions
            app.Status = ApplicationStatus.ShouldBeAnalyzed;
            #endregion

            // The lambda overload builds the message only when Info logging is enabled.
            Logger.Info(() => $"Handled application creation response. Current session for '{app.AppName}' is {app.EndorsedSessionId ?? "<null>"}. Application status is now {app.Status}.");

            return true;
        }

        /// <summary>
        /// Processes reactions for a response
        /// </summary>
        /// <param name="app"></param>
        /// <param name="reactions"></param>
        /// <param name="errorMessage"></param>
        private static void ProcessReactions(SensorsApplicationInfo app, IList<Reaction> reactions, out string errorMessage)
        {
            //default to the empty string.
            errorMessage = string.Empty;

            //for all reactions
            for (var i = 0; i < reactions.Count; i++)
            {
                //start a reaction
                var reaction = reactions[i];

                //which will be used in these switches.
                switch (reaction.Level)
                {
                    //convert the log level
                    //then log the message as appropriate.
                    default:
                        #region Log message
                        // An unknown server level maps to Warning, and DISABLED maps to
                        // LoggingDisabled, which matches no case below and so logs nothing.
                        var logLevel = ConvertLogLevel(reaction.Level);
                        var message = $"AppCreate Reaction Operation:'{reaction.Operation}' Message:'{reaction.Message}'.";
                        switch (logLevel)
                        {
                            case LoggingLevel.Error:
                                Logger.Error(message);
                                break;

                            case LoggingLevel.Warning:
                                Logger.Warn(message);
                                break;

                            case LoggingLevel.Info:
                                Logger.Info(message);
                                break;

                            case LoggingLevel.Debug:
                                Logger.Debug(message);
                                break;

                            case LoggingLevel.Verbose:
                                Logger.Trace(message);
                                break;
                        }
                        #endregion

                        //then handle the operation & order for this reaction
                        switch (reaction.Operation)
                        {
                            // DISABLE is the only operation acted on; every other operation is
                            // just logged. Several DISABLE reactions append their messages back to
                            // back into one string.
                            case Operation.DISABLE:
                                //if there is a DISABLE operation, record it and mark the application's metadata as erroneous.
                                errorMessage += $"DISABLE Operation received for application:'{app.AppName}'. Message:'{reaction.Message}'.";
                                app.Status = ApplicationStatus.MetadataError;
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Converts the response level into a telrario log level.
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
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
            }
            // Reached for any level value not listed above, including values outside the enum.
            return LoggingLevel.Warning;
        }
    }
}
