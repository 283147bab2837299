// ReSharper disable once RedundantUsingDirective
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.TeamServerMessages;
using Telrario.TeamServer.Utilities;
using NLog;

namespace Telrario.TeamServer.Requests
{
    /// <summary>
    /// Container for sending Possible security controls to teamserver.
    /// </summary>
    public class PossibleSecurityControlRequest : JsonTeamServerBaseRequest<PossibleSecurityControlReportDTM>
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PossibleSecurityControlRequest));

        /// <summary>
        /// List of PossibleSecurityControls.
        /// </summary>
        readonly List<PossibleSecurityControlDTM> _potentialControls;

        /// <summary>
        /// Gets a value indicating whether or not this request requires the server to make a preflight request first.
        /// </summary>
        public override bool RequiresPreflight => false;

        /// <inheritdoc />
        public override HttpRequestMethod HttpVerb => HttpRequestMethod.Post;

        /// <inheritdoc />
        public override string ServicePath => "/Telrario/api/ng/possiblesecuritycontrol";

        /// <summary>
        /// Constructor that takes the potential control list.
        /// </summary>
        public PossibleSecurityControlRequest(Interfaces.IRequestServerInfo server, SensorsApplicationInfo application, List<PossibleSecurityControlDTM> potentialControls)
            : base(server, application)
        {
            _potentialControls = potentialControls;
        }

        /// <inheritdoc />
        public override PossibleSecurityControlReportDTM GetRequestModel()
        {
            // Each control is copied with a rewritten signature; the original entries in the list
            // are left unchanged.
            var strippedLastPColist = _potentialControls.Select(x =>
            {
                // A signature that cannot be parsed yields null, and the control is still sent
                // with a null signature.
                var methodSignature = MethodSignatureParser.ParseMethodSignature(x.Signature);
                // Runs at most once and acts only as a guarded block: both paths end in break. A
                // negative index marks no parameter.
                while (methodSignature != null && x.ParameterIndex >= 0)
                {
                    // An index past the last parameter, or a signature without parameter types, is
                    // left unmarked instead of throwing. For example, index 2 with two parameters
                    // is skipped.
                    if(x.ParameterIndex >= (methodSignature.ParameterTypes?.Length ?? 0))
                    {
                        break;
                    }
                    // Appends "*" to the type at the reported index, so "String" at index 1
                    // becomes "String*".
                    methodSignature.ParameterTypes[x.ParameterIndex] += "*";
                    break;
                }

                string signature = methodSignature != null ? methodSignature.GetSignature(forceRecalculation: true) : null;
                return new PossibleSecurityControlDTM
                {
                    ControlType = x.ControlType,
                    ParameterIndex = x.ParameterIndex,
                    Signature = signature,
                    Traits = x.Traits
                };
            }).ToList();

            return new PossibleSecurityControlReportDTM {Controls = strippedLastPColist};
        }

        /// <inheritdoc />
        public override async Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Any status not listed below, including authentication errors, leaves the status at
            // its default because this request has no branch for them.
            if (response.StatusCode == HttpStatusCode.OK)
                result.Status = ResponseStatus.Success;

            // If it's archived or gone, try reading the body (it may contain an archived package)
            else if (response.StatusCode == HttpStatusCode.NotFound ||
                     response.StatusCode == HttpStatusCode.Conflict ||
                     response.StatusCode == HttpStatusCode.Gone)
            {
                // Retrieve body as a string
                // Note the extra things that needs to be done to avoid deadlocks.
                var responseBodyAsString = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);

                // A 404, 409 or 410 counts as archived only when the body confirms it; otherwise
                // the report is treated as needing a retry.
                if (TeamServerArchiveResponseHelper.IsValidArchivedTelrarioHttpResponse(response.StatusCode, responseBodyAsString))
                {
                    result.Status = ResponseStatus.AppArchived;
                    return result;
                }
                result.Status = ResponseStatus.RetryNeeded;
            }

            return result;
        }
    }
}
