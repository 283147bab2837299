/*
 * Converts a sensor-side EventSourceDTO into a JSON model that carries the source name and a type
 * token. The constructor copies SourceName unchanged and passes SourceType through GetSourceType,
 * which maps each listed enum member to a fixed upper-case, underscore-separated string.
 * ObservedRoute builds one EventSource for each DTO in its Sources list.
 */
using System;
using DalteNo.SensorsMessages;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class EventSource
    {
        /// <summary>
        /// Source name as reported by the DTO; it is null whenever the DTO's SourceName is null.
        /// </summary>
        private string name;
        /// <summary>
        /// Holds the mapped string token, not the enum, so the JSON "type" field is text such as
        /// "HEADER".
        /// </summary>
        private string type;

        /// <summary>
        /// Gets or Sets Name
        /// </summary>
        [JsonProperty("name")]
        public string Name { get => name; set => name = value; }

        /// <summary>
        /// Gets or Sets SourceType
        /// </summary>
        [JsonProperty("type")]
        public string Type { get => type; set => type = value; }

        /// <summary>
        /// Reads model's members directly, so model must not be null; Name is copied as is and Type
        /// is derived by GetSourceType.
        /// </summary>
        public EventSource(EventSourceDTO model)
        {
            Name = model.SourceName;
            Type = GetSourceType(model.SourceType);

        }

        /// <summary>
        /// Maps by an explicit switch rather than by the enum's name, so each token is spelled out
        /// here; for example, CookieKey yields "COOKIE_KEY" and MultipartFileName yields
        /// "MULTIPART_FILE_NAME".
        /// </summary>
        private string GetSourceType(EventSourceType type)
        {
            switch (type)
            {
                case EventSourceType.Body:
                    return "BODY";
                case EventSourceType.CanaryDatabase:
                    return "CANARY_DATABASE";
                case EventSourceType.Cookie:
                    return "COOKIE";
                case EventSourceType.CookieKey:
                    return "COOKIE_KEY";
                case EventSourceType.Header:
                    return "HEADER";
                case EventSourceType.HeaderKey:
                    return "HEADER_KEY";
                case EventSourceType.JmsMessage:
                    return "JMS_MESSAGE";
                case EventSourceType.JwsMessage:
                    return "JWS_MESSAGE";
                case EventSourceType.MatrixParameter:
                    return "MATRIX_PARAMETER";
                case EventSourceType.Multipart:
                    return "MULTIPART";
                case EventSourceType.MultipartContentData:
                    return "MULTIPART_CONTENT_DATA";
                case EventSourceType.MultipartFileName:
                    return "MULTIPART_FILE_NAME";
                case EventSourceType.MultipartFormData:
                    return "MULTIPART_FORM_DATA";
                case EventSourceType.MultipartHeader:
                    return "MULTIPART_HEADER";
                case EventSourceType.MultipartHeaderKey:
                    return "MULTIPART_HEADER_KEY";
                case EventSourceType.MultipartParameter:
                    return "MULTIPART_PARAMETER";
                case EventSourceType.MultipartParameterKey:
                    return "MULTIPART_PARAMETER_KEY";
                case EventSourceType.MultipartPartName:
                    return "MULTIPART_PART_NAME";
                case EventSourceType.Parameter:
                    return "PARAMETER";
                case EventSourceType.ParameterKey:
                    return "PARAMETER_KEY";
                case EventSourceType.PathParameter:
                    return "PATH_PARAMETER";
                case EventSourceType.Querystring:
                    return "QUERYSTRING";
                // This token joins RabbitMq as one word, "RABBITMQ_MESSAGE", so it would not come
                // from splitting the enum name at each capital.
                case EventSourceType.RabbitMqMessage:
                    return "RABBITMQ_MESSAGE";
                case EventSourceType.RmiMessage:
                    return "RMI_MESSAGE";
                case EventSourceType.RpcMessage:
                    return "RPC_MESSAGE";
                case EventSourceType.ServerVariable:
                    return "SERVER_VARIABLE";
                case EventSourceType.SessionId:
                    return "SESSION_ID";
                case EventSourceType.Socket:
                    return "SOCKET";
                case EventSourceType.TaintedDatabase:
                    return "TAINTED_DATABASE";
                case EventSourceType.Uri:
                    return "URI";
                case EventSourceType.WebserviceBody:
                    return "WEBSERVICE_BODY";
                case EventSourceType.WebserviceHeader:
                    return "WEBSERVICE_HEADER";
                case EventSourceType.Websocket:
                    return "WEBSOCKET";
                
                // Unknown and any value with no case above, such as a member later added to the
                // enum, fall through to "OTHER", so the method always returns a non-null string
                // and never throws.
                case EventSourceType.Unknown:
                default:
                    return "OTHER";
            }
        }
    }

    
}
