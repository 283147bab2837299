/*
 * Decides whether a team server response means the application has been archived. The instance
 * method and the static JSON entry point both reach one internal check. That check needs a status
 * of 404, 409 or 410 and a Success value that is present and false. The static path first
 * deserializes the body into a base response, so an exception there is logged and the response
 * counts as not archived.
 */
using DalteNo.Logs;
using Telrario.TeamServer.ResponseProcessor;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Net;

namespace Telrario.TeamServer.Utilities
{
    public class TeamServerArchiveResponseHelper : ITeamServerArchiveResponseHelper
    {
        static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TeamServerArchiveResponseHelper));

        static JsonSerializerSettings JsonSerializerSettings { get; } = new JsonSerializerSettings();

        public bool IsValidArchivedResponse(HttpStatusCode statusCode,
                                            bool? teamServerSuccess,
                                            IList<string> teamServerMessages)
        {
            return IsValidArchivedResponseInternal(statusCode, teamServerSuccess, teamServerMessages);
        }

        public static bool IsValidArchivedTelrarioHttpResponse(HttpStatusCode statusCode, string responseBody)
        {
            try
            {
                // A body that deserializes to null passes a null Success through the
                // null-conditionals, and the internal check rejects it.
                var telrarioResponse = JsonConvert.DeserializeObject<TeamServerBaseResponse>(responseBody, JsonSerializerSettings);

                return IsValidArchivedResponseInternal(statusCode,
                                                       telrarioResponse?.Success,
                                                       telrarioResponse?.Messages);
            }
            catch (Exception ex)
            {
                // The lambda defers building the message, which embeds the full body, until error
                // logging actually runs.
                Logger.Error(() => $"Error deserializing TeamServerResponse JSON - TS Response: [{statusCode}] '{responseBody}' - {ex}");
                return false;
            }
        }

        /// <param name="statusCode">Http statuscode as returned by Team Server</param>
        /// <param name="teamServerSuccess">Success as returned by team server, only valid if an archived is returned.</param>
        /// <param name="teamServerMessages">Messages as returned by team server, only valid if an archived is returned.</param>
        static bool IsValidArchivedResponseInternal(HttpStatusCode statusCode,
                                                    bool? teamServerSuccess,
                                                    IList<string> teamServerMessages)
        {
            // Only 409, 410 and 404 go on to the Success check; a 200 or a 500, for example, logs
            // a warning and returns false without looking at Success.
            switch (statusCode)
            {
                case HttpStatusCode.Conflict:
                case HttpStatusCode.Gone:
                    break;

                case HttpStatusCode.NotFound:
                    break;

                default:
                    Logger.Warn($"IsValidArchivedResponse called for non-archiving status code: {statusCode}");
                    return false;
            }

            //Team Server has to return valid success value
            if (teamServerSuccess == null)
            {
                Logger.Warn($"TeamServer response with status code: [{statusCode}] did not have a valid TeamServer Success value. This is not part of the TeamServer specification.");
                return false;
            }

            //Team Server success needs to be false for an archived state
            if(teamServerSuccess == false)
            {
                // Null messages are shown as <empty> in the debug line.
                Logger.Debug(() => $"TeamServer response with status code: [{statusCode}] has success == false. This application should be archived: {string.Join(",", teamServerMessages ?? new []{"<empty>"})}");
                return true;
            }

            // Reached only when Success is true, which is rejected.
            Logger.Warn($"TeamServer response with status code: [{statusCode}] had a success == true value. This is not part of the TeamServer specification.");
            return false;
        }
    }
}
