/*
 * Builds the JSON body for creating an application on the TeamServer and turns the HTTP reply into
 * a TeamServerResponse status. GetRequestModel copies the application's group, code, tags,
 * metadata and session fields, turning blank strings into null, and adds the protect switch read
 * from configuration. ProcessHttpResponse maps the status code to Success, AuthenticationError,
 * RetryNeeded, AppArchived or Failure. It reads the body only for 200 and for 404, 409 and 410.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppCreate;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Utilities;
using NLog;
using DalteNo.TeamServerMessages;

namespace Telrario.TeamServer.Requests {
    public class AppCreateRequest : JsonTeamServerBaseRequest<AppCreateRequestJson> {
        public override string ServicePath => "/Telrario/api/ng/applications/create";

        public override bool RequiresPreflight => false;

        /// <summary>
        /// Source of the protect.enable flag in the request body; the flag is read each time
        /// GetRequestModel runs, not once at construction.
        /// </summary>
        private readonly IConfiguration _configuration;

        public AppCreateRequest(IRequestServerInfo server, SensorsApplicationInfo application, IConfiguration configuration) : base(server, application) {
            _configuration = configuration;
        }

        public override AppCreateRequestJson GetRequestModel() {
            // Code and Tags become null only when empty, while SessionId and SessionMetadata also
            // become null when they hold only whitespace. For example, an AppTags of a single
            // space is sent as is, but a SessionId of a single space is sent as null. Every field
            // is null when Application is null.
            var createApp = new AppCreateRequestJson {
                Group = Application?.Group,
                Code = !string.IsNullOrEmpty(Application?.AppCode) ? Application?.AppCode : null,
                Tags = !string.IsNullOrEmpty(Application?.AppTags) ? Application?.AppTags : null,
                Metadata = Application?.Metadata,
                SessionId = !string.IsNullOrWhiteSpace(Application?.SessionId) ? Application?.SessionId : null,
                SessionMetadata = !string.IsNullOrWhiteSpace(Application?.SessionMetadata) ? Application?.SessionMetadata : null
            };
            createApp.Instrumentation = new AppCreateInstrumentationSettings {
                Protect = new AppCreateInstrumentationProtectSettings {
                    Enable = _configuration.GetBoolValue("protect.enable")
                }
            };

            return createApp;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response) {
            var resp = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Only a 200 counts as success, and its body is kept as ResponseBody for the caller.
            if (response.StatusCode == HttpStatusCode.OK) {
                resp.Status = ResponseStatus.Success;
                resp.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return resp;
            }

            if (HttpResponseHelper.IsAuthenticationError(response.StatusCode)) {
                resp.Status = ResponseStatus.AuthenticationError;
                return resp;
            }

            if (response.StatusCode == HttpStatusCode.RequestTimeout) {
                resp.Status = ResponseStatus.RetryNeeded;
                return resp;
            }

            // Not found, conflict and gone may mean the application is archived. The body is read
            // once here because both the archive check and the warning need it.
            if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Conflict || response.StatusCode == HttpStatusCode.Gone) {
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // check if it's an archived error (don't log extra information in that case)
                if (TeamServerArchiveResponseHelper.IsValidArchivedTelrarioHttpResponse(response.StatusCode, responseBody)) {
                    resp.Status = ResponseStatus.AppArchived;
                    return resp;
                }

                // log the response and return an unknown failure
                Logger.Warn(() => $"Received an invalid TeamServer response for status code: ({response.StatusCode}) response: '{responseBody}'. This application will not be analyzed.");
                resp.Status = ResponseStatus.Failure;
                return resp;
            }

            if (response.StatusCode == HttpStatusCode.InternalServerError) {
                resp.Status = ResponseStatus.Failure;
                return resp;
            }

            // Any status not matched above, such as 400 or 503, is returned without Status being
            // set here.
            return resp;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AppCreateRequest));
    }
}
