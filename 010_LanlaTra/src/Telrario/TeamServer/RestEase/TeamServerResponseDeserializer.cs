using System;
using RestEase;
using System.Net.Http;
using NLog;
using DalteNo.Logs;
using Newtonsoft.Json;
using System.Linq;
using System.Reflection;

namespace Telrario.TeamServer.RestEase
{
    public class TeamServerResponseDeserializer : ResponseDeserializer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TeamServerResponseDeserializer));

        public JsonSerializerSettings JsonSerializerSettings { get; set; } = new();

        public override T Deserialize<T>(string? content, HttpResponseMessage response, ResponseDeserializerInfo info)
        {
            // The non-generic response never reads the body, so an empty or non-JSON body does not
            // fail.
            if (typeof(T) == typeof(RestEaseTeamServerResponse))
            {
                return (T)(object)new RestEaseTeamServerResponse(response.IsSuccessStatusCode, response.StatusCode, response.Headers.RetryAfter?.Delta, response.RequestMessage.RequestUri);
            }
            else if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(RestEaseTeamServerResponse<>))
            {
                try
                {
                    Type responseType = typeof(T).GenericTypeArguments.Single();
                    // A null body gives null Content instead of an exception. An empty string is
                    // still passed to the serializer.
                    object content_ = content is not null ? JsonConvert.DeserializeObject(content, responseType, this.JsonSerializerSettings) : null;
                    // The arguments must match the RestEaseTeamServerResponse<T> constructor
                    // order, or CreateInstance finds no matching constructor.
                    return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public, null, new object[] { response.IsSuccessStatusCode, response.StatusCode, response.Headers.RetryAfter?.Delta, response.RequestMessage.RequestUri, content_ }, null);
                }
                catch (JsonReaderException e)
                {
                    Logger.Warn(string.Format("Error deserializing TS response Error: '{0}'. Response: '{1}' [{2}] - Content: '{3}'", e.Message, response.RequestMessage.RequestUri, response.StatusCode, content));
                    // Only malformed JSON is wrapped here. Other serializer exceptions propagate
                    // unchanged.
                    throw new TeamServerResponseDeserializationException("Error deserializing TeamServer response. This could be due to a proxy issue.", e);
                }
            }
            else
            {
                // Any other type is plain JSON, and a null body yields default(T).
                return content is not null ? JsonConvert.DeserializeObject<T>(content, this.JsonSerializerSettings) : default(T);
            }
        }
    }
}
