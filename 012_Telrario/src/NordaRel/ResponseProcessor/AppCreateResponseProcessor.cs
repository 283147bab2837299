using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Serialization;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ServerStartup;

namespace NordaRel.ResponseProcessor
{
    /// <summary>
    /// Applies the answer to an application create request to the application.
    /// </summary>
    public static class AppCreateResponseProcessor
    {
        /// <summary>
        /// Returns true when the server accepted the application; the application then should be
        /// analyzed and carries the server's settings. Otherwise errorMessage says why (it stays
        /// empty for an archived application).
        /// </summary>
        public static bool UpdateAppWithTeamServerResponse(IRequestApplicationInfo app, TeamServerResponse tsResponse, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (tsResponse.Status == ResponseStatus.AppArchived)
            {
                app.Status = ApplicationStatus.Archived;
                Logging.LogInfo("TeamServer returned AppArchived for application '" + app.PhysicalPath + "'. This agent will not send further data for this application.");
                return false;
            }

            if (tsResponse.Status == ResponseStatus.Success)
            {
                try
                {
                    var appCreateResult = JsonUtil.DeserializeObject<AppCreateResponse>(tsResponse.ResponseBody);
                    if (appCreateResult != null && appCreateResult.Success)
                    {
                        if (appCreateResult.Reactions != null && ProcessReactions(app, appCreateResult.Reactions, out errorMessage))
                        {
                            app.Status = ApplicationStatus.Error;
                            Logging.LogError(errorMessage);
                            return false;
                        }

                        app.AppActivityLastUpdate = DateTime.Now;
                        app.CreationSettings = appCreateResult.Settings;
                        app.EndorsedSessionId = appCreateResult.Settings?.Assess?.EndorsedSessionId;
                        app.Status = ApplicationStatus.ShouldBeAnalyzed;
                        Logging.LogInfo($"Handled application creation response. Current session for '{app.AppName}' is {app.EndorsedSessionId ?? "<null>"}.");
                        return true;
                    }
                    errorMessage = "TeamServer did not accept application [" + app.AppName + "].";
                }
                catch (Newtonsoft.Json.JsonException ex)
                {
                    errorMessage = $"Could not deserialize AppCreate response for {app.AppName}. Error: {ex}";
                }
            }
            else
            {
                errorMessage = "Teamserver AppCreated failed for application [" + app.AppName + "]. The agent will not send further data for this application.";
            }

            Logging.LogError(errorMessage);
            app.Status = ApplicationStatus.AppCreateFailed;
            return false;
        }

        /// <summary>
        /// Logs each reaction at its server-given level; returns true when one disables the
        /// application, with the disabling messages in errorMessage.
        /// </summary>
        private static bool ProcessReactions(IRequestApplicationInfo app, IList<Reaction> reactions, out string errorMessage)
        {
            errorMessage = string.Empty;
            bool disabled = false;
            foreach (var reaction in reactions)
            {
                var message = $"AppCreate Reaction Operation:'{reaction.Operation}' Message:'{reaction.Message}'.";
                switch (reaction.Level)
                {
                    case TeamServerLogLevel.ERROR:
                        Logging.LogError(message);
                        break;
                    case TeamServerLogLevel.WARN:
                        Logging.LogWarning(message);
                        break;
                    case TeamServerLogLevel.INFO:
                        Logging.LogInfo(message);
                        break;
                    case TeamServerLogLevel.DEBUG:
                        Logging.LogDebug(message);
                        break;
                    case TeamServerLogLevel.TRACE:
                        Logging.LogVerbose(message);
                        break;
                }

                if (reaction.Operation == Operation.DISABLE)
                {
                    errorMessage += "DISABLE Operation received for application:'" + app.AppName + "'. Message:'" + reaction.Message + "'.";
                    disabled = true;
                }
            }
            return disabled;
        }
    }
}
