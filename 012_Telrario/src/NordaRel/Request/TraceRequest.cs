namespace NordaRel.Request
{
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages.Details;
    using DalteNo.TeamServerMessages.Finding;
    using DalteNo.Utilities;

    /// <summary>
    /// Message for sending a trace to the TeamServer
    /// </summary>
    public class TraceRequest : ITeamServerRequest
    {
        /// <summary>
        /// The path to the service within TeamServer that accepts and processes the message trace
        /// </summary>
        private const string SERVICE_PATH = "/Telrario/api/ng/traces";

        /// <summary>
        /// The trace to send to TeamServer as a sanitized JSON object
        /// </summary>
        public FindingDTM Trace;

        /// <summary>
        /// Main constructor for the message trace
        /// </summary>
        /// <param name="server"><see cref="ITeamServerRequest(IRequestServerInfo, IRequestApplicationInfo)" /></param> 
        /// <param name="application"><see cref="ITeamServerRequest(IRequestServerInfo, IRequestApplicationInfo)" /></param>
        /// <param name="trace">A sanitized trace</param>
        public TraceRequest(IRequestServerInfo server, IRequestApplicationInfo application, FindingDTM trace)
            : base(server, application)
        {
            // Public field; replacing it after the preflight changes the body but not the hash
            // that was already sent.
            this.Trace = trace;
        }

        /// <summary>
        /// Get the hash of the trace
        /// </summary>
        /// <returns>The hashcode of this trace</returns>
        public override long GetDataHash()
        {
            // This hash goes into the preflight data, so the server can match the later trace to
            // its approval.
            return Trace.CalculateHash();
        }

        /// <summary>
        /// Gets the request body for the message trace
        /// </summary>
        /// <returns>The JSON of the trace as bytes</returns>
        public override byte[] GetRequestBody()
        {
            try
            {
                return Trace.GetJsonBytes();
            }
            catch (InvalidOperationException e)
            {
                // The inner exception holds the real serialization error, so it is logged before
                // the original exception is rethrown unchanged.
                if (e.InnerException != null)
                {
                    Logging.LogError(string.Format("Error serializing trace JSON. {0} - {1}. StackTrace: {2}", e.InnerException.GetType().Name, e.InnerException.Message, e.InnerException.StackTrace));
                }
                throw;
            }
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
        /// Gets an object can be serialized and sent to TeamServer for pre-validation
        /// </summary>
        /// <param name="key">The identifier for this trace, so we know which trace to flush in the sink if this is approved</param>
        /// <returns><see cref="PreflightMessageDTM"/></returns>
        public override object GetPreflightObject(int key)
        {
            // The key lets the response to the preflight identify which pending trace to send.
            return new PreflightMessageDTM
            {
                Code = "TRACE",
                Key = key,
                AppName = Application.AppName,
                AppPath = Application.VirtualPath,
                AppVersion = Application.VersionTag,
                AppLanguage = ".NET",
                Data = string.Format("{0},{1}", Trace.RuleId, GetDataHash()),
                Routes = Trace.Routes
            };
        }

        /// <summary>
        /// Returns true
        /// </summary>
        /// <returns>True, traces have a preflight</returns>
        public override bool RequiresPreflight()
        {
            return true;
        }

        /// <summary>
        /// Process the response JSON from messaging TeamServer about a trace
        /// </summary>
        /// <param name="response">The HTTP response from TeamServer after sending a trace</param>
        public override TeamServerResponse ProcessHttpResponse(HttpResponseMessage response)
        {
            TeamServerResponse tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestMessage.RequestUri);
            // A trace is accepted only on 204; other codes keep the default status.
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                tsResponse.Status = ResponseStatus.Success;
            }
            return tsResponse;
        }

        /// <summary>
        /// Process the response JSON from messaging TeamServer about a trace
        /// </summary>
        /// <param name="response">The HTTP response from TeamServer after sending a trace</param>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response)
        {
            return await System.Threading.Tasks.Task.FromResult<TeamServerResponse>(ProcessHttpResponse(response));
        }

        /// <summary>
        /// Returns the Content-Type for the request body
        /// </summary>
        /// <returns>The content-type, ready to insert into HTTP headers</returns>
        public override string GetContentType()
        {
            return "application/json";
        }
    }
}
