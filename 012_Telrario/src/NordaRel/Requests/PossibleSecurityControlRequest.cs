/*
 * Reports candidate security controls to the server as JSON, without a preflight step. When the
 * body is built, each control's method signature is parsed, the type at its ParameterIndex is
 * marked with a trailing "*", and the signature is rebuilt. The result goes into a new DTM
 * together with the control's other fields. All the new entries are wrapped in one report. Only
 * 200 OK is marked as success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DalteNo.Policy;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;

namespace NordaRel.Requests
{
    public class PossibleSecurityControlRequest : JsonTeamServerBaseRequest<PossibleSecurityControlReportDTM>
    {
        private readonly List<PossibleSecurityControlDTM> _potentialControls;

        public override bool RequiresPreflight => false;
        public override HttpRequestMethod HttpVerb => HttpRequestMethod.Post;
        public override string ServicePath => "/Telrario/api/ng/possiblesecuritycontrol";

        public PossibleSecurityControlRequest(IRequestServerInfo server, IRequestApplicationInfo application, List<PossibleSecurityControlDTM> potentialControls) : base(server, application)
        {
            _potentialControls = potentialControls;
        }

        public override PossibleSecurityControlReportDTM GetRequestModel()
        {
            // The projection runs again on every call, so each call builds a new list of new DTMs.
            // A null control list throws at this point.
            var controls = _potentialControls.Select(x =>
            {
                var sigObj = MethodSignatureParser.ParseMethodSignature(x.Signature);
                // For example, a signature with types (string, int) and ParameterIndex 1 becomes
                // (string, int*). An index outside ParameterTypes throws, and that stops the whole
                // body from being built.
                sigObj.ParameterTypes[x.ParameterIndex] += "*";
                var sig = sigObj.GetSignature();

                return new PossibleSecurityControlDTM
                {
                    ControlType = x.ControlType,
                    ParameterIndex = x.ParameterIndex,
                    Signature = sig,
                    Traits = x.Traits
                };
            }).ToList();
            return new PossibleSecurityControlReportDTM
            {
                Controls = controls
            };
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                tsResponse.Status = ResponseStatus.Success;
            }

            return tsResponse;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            return await Task.FromResult(ProcessHttpResponse(response));
        }
    }
}
