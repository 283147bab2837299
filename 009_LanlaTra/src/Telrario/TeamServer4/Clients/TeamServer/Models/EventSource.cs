/*
 * Converts a sensor message's event source into a JSON object with a name and an upper snake_case
 * type string. The constructor copies the source name unchanged and sends the enum type through
 * FormatType, which is the only place the type text is produced. ObservedRoute builds one of these
 * for each source DTO it receives.
 */
using System;
using DalteNo.SensorsMessages;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class EventSource
    {
        private string name;
        private string type;

        /// <summary>
        /// Requires a non-null model, because it is dereferenced directly; a null SourceName is
        /// copied through as null.
        /// </summary>
        public EventSource(EventSourceDTO model){
            this.Name = model.SourceName;
            this.Type = FormatType(model.SourceType);
        }

        // name
        [JsonProperty("name")]
        public string Name { get => name; set => name = value; }

        // type
        [JsonProperty("type")]
        public string Type { get => type; set => type = value; }
        
        /// <summary>
        /// Maps each listed enum member to an upper snake_case label: MultipartFileName gives
        /// "MULTIPART_FILE_NAME", and RabbitMqMessage gives "RABBITMQ_MESSAGE", with no underscore
        /// inside RABBITMQ. Any value without an arm, including an undefined cast, falls to "OTHER"
        /// instead of throwing.
        /// </summary>
        private string FormatType(EventSourceType type) {
            // A new enum member needs its own arm here, or it serializes as "OTHER".
            return type switch
            {
                EventSourceType.Body => "BODY",
                EventSourceType.CanaryDatabase => "CANARY_DATABASE",
                EventSourceType.Cookie => "COOKIE",
                EventSourceType.CookieKey => "COOKIE_KEY",
                EventSourceType.Header => "HEADER",
                EventSourceType.HeaderKey => "HEADER_KEY",
                EventSourceType.JmsMessage => "JMS_MESSAGE",
                EventSourceType.JwsMessage => "JWS_MESSAGE",
                EventSourceType.MatrixParameter => "MATRIX_PARAMETER",
                EventSourceType.Multipart => "MULTIPART",
                EventSourceType.MultipartContentData => "MULTIPART_CONTENT_DATA",
                EventSourceType.MultipartFileName => "MULTIPART_FILE_NAME",
                EventSourceType.MultipartFormData => "MULTIPART_FORM_DATA",
                EventSourceType.MultipartHeader => "MULTIPART_HEADER",
                EventSourceType.MultipartHeaderKey => "MULTIPART_HEADER_KEY",
                EventSourceType.MultipartParameter => "MULTIPART_PARAMETER",
                EventSourceType.MultipartParameterKey => "MULTIPART_PARAMETER_KEY",
                EventSourceType.MultipartPartName => "MULTIPART_PART_NAME",
                EventSourceType.Parameter => "PARAMETER",
                EventSourceType.ParameterKey => "PARAMETER_KEY",
                EventSourceType.PathParameter => "PATH_PARAMETER",
                EventSourceType.Querystring => "QUERYSTRING",
                EventSourceType.RabbitMqMessage => "RABBITMQ_MESSAGE",
                EventSourceType.RmiMessage => "RMI_MESSAGE",
                EventSourceType.RpcMessage => "RPC_MESSAGE",
                EventSourceType.ServerVariable => "SERVER_VARIABLE",
                EventSourceType.SessionId => "SESSION_ID",
                EventSourceType.Socket => "SOCKET",
                EventSourceType.TaintedDatabase => "TAINTED_DATABASE",
                EventSourceType.Uri => "URI",
                EventSourceType.WebserviceBody => "WEBSERVICE_BODY",
                EventSourceType.WebserviceHeader => "WEBSERVICE_HEADER",
                EventSourceType.Websocket => "WEBSOCKET",
                _ => "OTHER",
            };
        }

    }
}
