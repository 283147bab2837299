// ReSharper disable once RedundantUsingDirective
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Details;
using Telrario.TeamServer.Utilities;
using NLog;

namespace Telrario.TeamServer.Requests
{
    /// <summary>
    /// Container for sending the preflight object instead of running it by itself.
    /// </summary>
    public class PreflightRequest : JsonTeamServerBaseRequest<PreflightDTM>
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PreflightRequest));

        /// <inheritdoc />
        public override string ServicePath => "/Telrario/api/ng/preflight";

        /// <summary>
        /// The preflight itself is sent directly.
        /// </summary>
        public override bool RequiresPreflight => false;

        /// <summary>
        /// List of requests the preflight will contain.
        /// </summary>
        readonly List<TeamServerBaseRequest> _requests;

        /// <summary>
        /// Initializes a new instance of the <see cref="PreflightRequest"/> class.
        /// </summary>
        public PreflightRequest(List<TeamServerBaseRequest> requests)
            : base(null, null)
        {
            _requests = requests;
            // Server and application are taken from the first batched request that has them,
            // because the base constructor was given nulls. An empty list leaves both null.
            Server = requests.FirstOrDefault(x => x.Server != null)?.Server;
            Application = requests.FirstOrDefault(r => r.Application != default)?.Application;
        }

        /// <inheritdoc />
        public override PreflightDTM GetRequestModel()
        {
            // Each message gets its position in the batch as its index, so the order of the list
            // determines the numbering.
            var messageList = _requests.Select((request, i) => request.GetPreflightObject(i)).ToList();
            var result = new PreflightDTM
            {
                Messages = messageList,
            };
            // Tags are sent only when non-empty. An empty string is treated the same as no tags.
            if ((Application?.AssessTags != null) && (!string.IsNullOrEmpty(Application.AssessTags)))
                result.Tags = Application.AssessTags;
            return result;
        }

        /// <inheritdoc />
        public override async Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // The body is kept only on success, since callers such as agent startup read it from
            // the result.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                result.Status = ResponseStatus.Success;

                // Extract response body (we might need it for agent startup)
                result.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
            }

            // If it's archived or gone, try reading the body (it may contain an archived package)
            else if (response.StatusCode == HttpStatusCode.NotFound ||
                     response.StatusCode == HttpStatusCode.Conflict ||
                     response.StatusCode == HttpStatusCode.Gone)
            {
                // Retrieve body as a string
                // Note the extra things that needs to be done to avoid deadlocks.
                var responseBodyAsString = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);

                // A 404, 409 or 410 without a recognised archive body is treated as needing a
                // retry rather than as a failure.
                if (TeamServerArchiveResponseHelper.IsValidArchivedTelrarioHttpResponse(response.StatusCode, responseBodyAsString))
                {
                    result.Status = ResponseStatus.AppArchived;
                    return result;
                }
                result.Status = ResponseStatus.RetryNeeded;
            }
            else if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                result.Status = ResponseStatus.AuthenticationError;
            }

            return result;
        }
    }
}
