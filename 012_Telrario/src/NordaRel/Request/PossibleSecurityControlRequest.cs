namespace NordaRel.Request
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using DalteNo.Policy;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.TeamServerMessages.Details;
    using DalteNo.Utilities;

    /// <summary>
    /// Reports method parameters that may act as security controls.
    /// </summary>
    public class PossibleSecurityControlRequest : ITeamServerRequest
    {
        private const string SERVICE_PATH = "/Telrario/api/ng/possiblesecuritycontrol";

        private List<PossibleSecurityControlDTM> _potentialControls;

        public PossibleSecurityControlRequest(IRequestServerInfo server, IRequestApplicationInfo application, List<PossibleSecurityControlDTM> potentialControls)
            : base(server, application)
        {
            // The caller's list and its items are modified in place; the same objects are later
            // serialized as the body.
            _potentialControls = potentialControls;

            foreach (PossibleSecurityControlDTM control in _potentialControls)
            {
                // Modify the argument signature in the PossibleSecurityControlDTM
                MethodSignatureInfo signatureInfo = MethodSignatureParser.ParseMethodSignature(control.Signature);
                // Marks the candidate parameter with a trailing asterisk. An index outside
                // ParameterTypes throws here, inside the constructor.
                signatureInfo.ParameterTypes[control.ParameterIndex] += "*";
                // Building a second request from the same list would add a second asterisk,
                // because the signature is rewritten each time.
                control.Signature = signatureInfo.GetSignature();
            }
        }

        #region Prelimary Validation requests

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="key">Not Implemented</param>
        /// <returns>Not Implemented</returns>
        /// <exception cref="NotImplementedException">Thrown if called</exception>
        public override object GetPreflightObject(int key)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Returns false
        /// </summary>
        /// <returns>False, this is not a secured operation</returns>
        public override bool RequiresPreflight()
        {
            return false;
        }

        #endregion

        /// <summary>
        /// Gets the HTTP verb to use when sending this request (GET of PUT as a string)
        /// </summary>
        /// <returns>POST</returns>
        public override string GetHttpVerb()
        {
            return "POST";
        }

        /// <summary>
        /// Gets the Content-Type for the request body
        /// </summary>
        /// <returns>The content-type, ready to insert into HTTP headers</returns>
        public override string GetContentType()
        {
            return "application/json";
        }

        /// <summary>
        /// Gets the service path to use when sending this request to the TeamServer
        /// </summary>
        /// <returns>The service path</returns>
        public override string GetServicePath()
        {
            return SERVICE_PATH;
        }

        /// <summary>
        /// Process response from sending possible security control report
        /// </summary>
        /// <param name="response">The response from sending a possible security control report</param>
        public override TeamServerResponse ProcessHttpResponse(HttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestMessage.RequestUri);
            // Only a 200 is treated as success for this endpoint.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                tsResponse.Status = ResponseStatus.Success;
            }
            return tsResponse;
        }

        /// <summary>
        /// Process response from sending possible security control report
        /// </summary>
        /// <param name="response">The response from sending a possible security control report</param>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response)
        {
            return await System.Threading.Tasks.Task.FromResult<TeamServerResponse>(ProcessHttpResponse(response));
        }

        public override byte[] GetRequestBody()
        {
            PossibleSecurityControlReportDTM reportJSON = new PossibleSecurityControlReportDTM()
            {
                Controls = _potentialControls
            };

            // The controls are wrapped in a report object instead of being sent as a bare JSON
            // array.
            string requestBody = JsonUtil.SerializeObject(reportJSON);

            return Encoding.UTF8.GetBytes(requestBody);
        }
    }
}
