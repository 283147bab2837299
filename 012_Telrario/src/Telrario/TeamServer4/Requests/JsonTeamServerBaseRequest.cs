/*
 * Base for requests whose body is JSON. Subclasses supply a model object, and this class
 * serializes it to UTF-8 bytes and fixes the content type, sealing both so subclasses cannot
 * change the encoding.
 */
using System.Text;
using DalteNo.TeamServer;
using DalteNo.Utilities;

namespace Telrario.TeamServer4.Requests
{
    public abstract class JsonTeamServerBaseRequest<TBody> : TeamServerBaseRequest
    {
        protected JsonTeamServerBaseRequest(IRequestServerInfo server, IRequestApplicationInfo application)
            : base(server, application)
        {
        }

        // return null if no body, or an object
        public abstract TBody GetRequestModel();

        public sealed override byte[] GetRequestBody()
        {
            TBody requestModel = GetRequestModel();
            // A null model is sent as the empty object "{}" rather than as an empty body.
            string requestJson = requestModel == null ? "{}" : JsonUtil.SerializeObject(requestModel);
            return Encoding.UTF8.GetBytes(requestJson);

        }

        public sealed override string ContentType => "application/json";
    }
}
