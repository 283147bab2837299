/*
 * Builds a POST to TeamServer that reports candidate security controls. GetRequestModel turns each
 * candidate into a new DTM: it parses the signature, appends an asterisk to the parameter type at
 * ParameterIndex, rebuilds the text, and copies the control type, index and traits unchanged. The
 * response handler treats only 200 OK as success, and the async handler just wraps the synchronous
 * result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using DalteNo.Configurations;
using DalteNo.Http;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

using NLog;

namespace Telrario.TeamServer4.Requests
{
    public class PossibleSecurityControlRequest : JsonTeamServerBaseRequest<PossibleSecurityControlReportDTM>
    {
        /// <summary>
        /// Candidate controls supplied at construction; their Signature and ParameterIndex are read
        /// again on every call to GetRequestModel.
        /// </summary>
        private readonly List<PossibleSecurityControlDTM> potentialControls;

        public override bool RequiresPreflight { get { return false; } }

        public override HttpRequestMethod HttpVerb { get { return HttpRequestMethod.Post; } }

        public override string ServicePath { get { return "/Telrario/api/ng/possiblesecuritycontrol"; } }
        
        public PossibleSecurityControlRequest(IRequestServerInfo server, IRequestApplicationInfo application, List<PossibleSecurityControlDTM> potentialControls) : base(server, application)
        {
            this.potentialControls = potentialControls;
        }

        public override PossibleSecurityControlReportDTM GetRequestModel()
        {
            var potential = potentialControls.Select(x =>
            {
                // ParameterIndex must name an existing entry of the parsed ParameterTypes. For
                // example, index 1 on a two-parameter method marks the second type, so "String"
                // becomes "String*" before GetSignature rebuilds the signature text.
                var methodSignature = MethodSignatureParser.ParseMethodSignature(x.Signature);

                // Add an asterisk to the parameter index in the signature to signal TeamServer to associate
                // the control as a sanitizer and not an endpoint.
                methodSignature.ParameterTypes[x.ParameterIndex] += "*";
                var endpointSignature = methodSignature.GetSignature();
                return new PossibleSecurityControlDTM
                {
                    ControlType = x.ControlType,
                    ParameterIndex = x.ParameterIndex,
                    Signature = endpointSignature,
                    Traits = x.Traits,
                };
            }).ToList();

            return new PossibleSecurityControlReportDTM { Controls = potential };
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);
            // Only 200 OK sets Success; every other code, including authentication errors, leaves
            // the Status the TeamServerResponse was constructed with.
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    tsResponse.Status = ResponseStatus.Success;
                    break;
            }

            return tsResponse;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            // No I/O is awaited here, so the synchronous result is wrapped in an already completed
            // task.
            return await Task.FromResult(ProcessHttpResponse(response));
        }
    }
}
