using System.IO;
using System.Text;
using DalteNo;
using DalteNo.Serialization;
using Microsoft.IO;

namespace Telrario.TeamServer.Requests
{
    /// <summary>
    /// The request base that will perform http requests that require json post bodies.
    /// </summary>
    public abstract class JsonTeamServerBaseRequest<TBody> : TeamServerBaseRequest
    {
        /// <summary>
        /// A single manager shared by every request type, so pooled buffers are reused across
        /// requests rather than allocated per body.
        /// </summary>
        private static readonly RecyclableMemoryStreamManager StreamManager = new RecyclableMemoryStreamManager();

        /// <summary>
        /// Gets the model that will be serialized as the json body of the request.
        /// </summary>
        public abstract TBody GetRequestModel();

        /// <inheritdoc />
        public sealed override string ContentType => "application/json";

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonTeamServerBaseRequest{TBody}"/> class.
        /// </summary>
        protected JsonTeamServerBaseRequest(Interfaces.IRequestServerInfo server, SensorsApplicationInfo application)
            : base(server, application)
        { }

        /// <inheritdoc />
        public sealed override Stream GetRequestBody()
        {
            var requestModel = GetRequestModel();

            // Declared outside the try so the catch can dispose a stream that was created before
            // serialization failed.
            Stream stream = null;
            try
            {
                stream = new RecyclableMemoryStream(StreamManager);

                if (requestModel != null)
                {
                    JsonUtil.SerializeObject(requestModel, stream);
                }
                else
                {
                    // Servers like Java will not parse a completly empty body (no content header), but an empty object is ok
                    using (var writer = new StreamWriter(stream, Encoding.UTF8, 8, true))
                    {
                        writer.Write("{}");
                    }
                }

                // Rewind so the caller reads the body from the first byte; without this the reader
                // would start at the end and send nothing.
                stream.Seek(0, SeekOrigin.Begin);
                return stream;
            }
            catch
            {
                // On failure the stream never reaches the caller, so it is released here before
                // the exception is rethrown.
                stream?.Dispose();
                throw;
            }
        }
    }

    public class JsonTeamServerBaseRequest
    {
        /// <summary>
        /// Serializes two message types once with a throwaway manager so the serialization code
        /// paths are warmed before real requests use them.
        /// </summary>
        [PreJit]
        public static void PreJit()
        {
            var manager = new RecyclableMemoryStreamManager();
            using (var stream = new RecyclableMemoryStream(manager))
                JsonUtil.SerializeObject(new DalteNo.TeamServerMessages.AgentStartupRequest(), stream);
            using (var stream = new RecyclableMemoryStream(manager))
                JsonUtil.SerializeObject(new DalteNo.TeamServerMessages.AppCreateRequestJson(), stream);
        }
    }
}
