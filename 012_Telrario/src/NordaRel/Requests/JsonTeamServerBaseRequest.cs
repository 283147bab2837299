using System.Text;
using DalteNo.TeamServer;
using DalteNo.Utilities;
using DalteNo.Serialization;

namespace NordaRel.Requests
{
    /// <summary>
    /// Parent class for all requests that have a specific type to send as JSON
    /// </summary>
    /// <typeparam name="TBody">The object type to send as JSON in the request body</typeparam>
    public abstract class JsonTeamServerBaseRequest<TBody> : TeamServerBaseRequest
    {
        /// <summary>
        /// A null model is sent as an empty JSON object rather than an empty body.
        /// </summary>
        public abstract TBody GetRequestModel();

        /// <inheritdoc />
        public sealed override string ContentType => "application/json";

        protected JsonTeamServerBaseRequest(IRequestServerInfo server, IRequestApplicationInfo application) : base(server, application) { }

        /// <inheritdoc />
        public sealed override byte[] GetRequestBody()
        {
            var model = GetRequestModel();
            // Null becomes "{}" so the server always receives valid JSON.
            var json = model == null ? "{}" : JsonUtil.SerializeObject(model);
            return Encoding.UTF8.GetBytes(json);
        }
    }
}
