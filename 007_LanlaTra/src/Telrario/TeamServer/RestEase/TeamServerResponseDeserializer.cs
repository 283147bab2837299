using System;
using System.Linq;
using Telrario.TeamServer.RestEase;
using Newtonsoft.Json;
using NLog;
using DalteNo.Logs;

namespace Telrario.TeamServer.RestEase
{
    public class TeamServerResponseDeserializer : global::RestEase.ResponseDeserializer
    {
        #region Private Members

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TeamServerResponseDeserializer));

        #endregion Private Members

        #region Public Properties

        public JsonSerializerSettings JsonSerializerSettings { get; set; } = new JsonSerializerSettings();

        #endregion Public Properties

        #region Constructors

        public TeamServerResponseDeserializer()
        {
        }

        #endregion Constructors

        #region Public Methods

        public override T Deserialize<T>(string content, System.Net.Http.HttpResponseMessage response, global::RestEase.ResponseDeserializerInfo info)
        {
            // The non-generic response never reads the body, so empty or non-JSON content cannot
            // fail here.
            if (typeof(T) == typeof(RestEaseTeamServerResponse))
            {
                return (T)(object)new RestEaseTeamServerResponse(
                    response.IsSuccessStatusCode,
                        response.StatusCode,
                        response.Headers.RetryAfter?.Delta,
                        response.RequestMessage.RequestUri);
            }

            // The generic response's public constructor must take status, code, retry delay, URI
            // and payload in exactly this order, or Activator.CreateInstance throws.
            if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(RestEaseTeamServerResponse<>))
            {
                try
                {
                    var resultType = typeof(T).GenericTypeArguments.Single();

                    // Null content gives a null payload rather than an exception.
                    var result = content is not null
                        ? JsonConvert.DeserializeObject(content, resultType, JsonSerializerSettings)
                        : null;

                    // The failure handler below catches only JsonReaderException; other JSON or
                    // reflection errors propagate unchanged.
                    return (T)Activator.CreateInstance(typeof(T),
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                        null,
                        new object?[]
                        {
                            response.IsSuccessStatusCode,
                            response.StatusCode,
                            response.Headers.RetryAfter?.Delta,
                            response.RequestMessage.RequestUri,
                            result,
                        },
                        null)!;
                }
                catch (JsonReaderException e)
                {
                    // The raw content is logged because a non-JSON body, such as an HTML page, is
                    // the usual cause.
                    Logger.Warn($"Error deserializing TS response Error: '{e.Message}'. Response: '{response.RequestMessage.RequestUri}' [{response.StatusCode}] - Content: '{content}'");

                    throw new TeamServerResponseDeserializationException("Error deserializing TeamServer response. This could be due to a proxy issue.", e);
                }
            }

            // Any other type is read straight from JSON, and null content gives default(T).
            return content is not null
                ? JsonConvert.DeserializeObject<T>(content, JsonSerializerSettings)
                : default;
        }

        #endregion Public Methods
    }
}
