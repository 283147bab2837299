using DalteNo.TeamServer;
using DalteNo.Utilities;
using System.Text;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// A Json payload request.
    /// </summary>
    /// <typeparam name="TBody">Can inherit from <see cref="DalteNo.TeamServerMessages.TeamServerMessage"/> or a <see cref="Newtonsoft.Json.Linq.JToken"/> type.</typeparam>
    public abstract class JsonTeamServerBaseRequest<TBody> : TeamServerBaseRequest
    {
        /// <summary>
        /// Set\Get the message to serialize as the request body.
        /// </summary>
        /// <returns>A <see cref="DalteNo.TeamServerMessages.TeamServerMessage"/> or a <see cref="Newtonsoft.Json.Linq.JToken"/>.</returns>
        public abstract TBody GetRequestModel();

        /// <summary>
        /// Gets the content type.
        /// </summary>
        /// <value>
        /// The content type.
        /// </value>
        public sealed override string ContentType => "application/json";

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonTeamServerBaseRequest{TBody}"/> class.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="application"></param>
        protected JsonTeamServerBaseRequest(IRequestServerInfo server, IRequestApplicationInfo application) : base(server, application)
        {
        }

        /// <summary>
        /// Serializes the json message to a json payload and returns it a byte array.
        /// </summary>
        /// <returns></returns>
        public sealed override byte[] GetRequestBody()
        {
            // GetRequestModel is called on each body build, so any side effects it has run every
            // time the body is built.
            var body = GetRequestModel();
            // A null model is sent as an empty JSON object rather than an empty body.
            var jsonPayload = body is null ? "{}" : JsonUtil.SerializeObject(body);

            // encode the body
            return Encoding.UTF8.GetBytes(jsonPayload);
        }
    }
}
