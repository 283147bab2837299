/*
 * Reports to the server, by POST, the possible security controls found for an application.
 * GetRequestModel rewrites each control's method signature so that the parameter at its
 * ParameterIndex is marked with a trailing "*", then sends the rewritten copies in one report.
 * Only a 200 reply counts as success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DalteNo.Policy;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using HttpRequestMethod = Telrario.TeamServer4.Requests.TeamServerBaseRequest.HttpRequestMethod;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// PossibleSecurityControlRequest sends a list of potential controls found when building
    /// an application's inventory.
    /// </summary>
    public class PossibleSecurityControlRequest : JsonTeamServerBaseRequest<PossibleSecurityControlReportDTM>
    {
        /// <summary>
        /// Read each time GetRequestModel runs. The items are not modified; new DTMs are built from
        /// them, sharing their Traits.
        /// </summary>
        private readonly List<PossibleSecurityControlDTM> _potentialControls;
        public override bool RequiresPreflight => false;
        public override HttpRequestMethod HttpVerb => HttpRequestMethod.Post;
        public override string ServicePath => "/Telrario/api/ng/possiblesecuritycontrol";

        public PossibleSecurityControlRequest(IRequestServerInfo server, IRequestApplicationInfo application, List<PossibleSecurityControlDTM> potentialControls)
        : base(server, application)
        {
            _potentialControls = potentialControls;
        }

        public override PossibleSecurityControlReportDTM GetRequestModel()
        {
            // Parses from the stored signature on every call, so calling GetRequestModel twice
            // cannot add a second "*".
            var potentialControlsWithArray = _potentialControls.Select(x =>
            {
                var signatureInfo = MethodSignatureParser.ParseMethodSignature(x.Signature);
                // Example: parsed parameter types System.String and System.Int32 with
                // ParameterIndex 1 become System.String and System.Int32*, which GetSignature
                // joins back into a signature string. The index is used directly, so it must
                // address an existing parameter type.
                signatureInfo.ParameterTypes[x.ParameterIndex] += "*";
                var arraySignature = signatureInfo.GetSignature();
                return new PossibleSecurityControlDTM
                {
                    ControlType = x.ControlType,
                    ParameterIndex = x.ParameterIndex,
                    Signature = arraySignature,
                    Traits = x.Traits
                };
            }).ToList();
            return new PossibleSecurityControlReportDTM()
            {
                Controls = potentialControlsWithArray
            };
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Other codes, including authentication errors, leave Status as constructed.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                result.Status = ResponseStatus.Success;
            }

            return result;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            return await Task.FromResult(ProcessHttpResponse(response));
        }
    }
}
