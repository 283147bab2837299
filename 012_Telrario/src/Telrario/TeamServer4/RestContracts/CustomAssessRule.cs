using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using DalteNo.SensorsMessages;
using Telrario.TeamServer4.RestContracts;
using Telrario.TeamServer4;

namespace Telrario.TeamServer4.RestContracts {
    /// <summary>
    /// One custom sanitizer or validator rule. ServerSettingsAssess uses this same type for both
    /// lists.
    /// </summary>
    public class CustomAssessRule {

        private string uuid;

        /// <summary>
        /// Gets or sets Custom_Assess_Rule_Uuid
        /// </summary>
        /// <remarks>
        /// Gets the uuid of the rule being customized. Valid rules include sanitizers and validators
        /// </remarks>
            [JsonProperty(PropertyName = "uuid")]
        public string Uuid {
            get { return this.uuid; }

            set { this.uuid = value; }
        }

        private string api;

        /// <summary>
        /// Gets or sets Custom_Assess_Rule_Api
        /// </summary>
        /// <remarks>
        /// The name of the Java class to which the rule applies
        /// </remarks>
            [JsonProperty(PropertyName = "api")]
        public string Api {
            get { return this.api; }

            set { this.api = value; }
        }

        /// <summary>
        /// Free-form strings. Nothing here checks them against the tag names given in the remarks.
        /// </summary>
        private List<string> tags;

        /// <summary>
        /// Gets or sets Custom_Assess_Rule_Tag
        /// </summary>
        /// <remarks>
        /// The list of defense tags to add to the rule. Valid values are XSS, REDOS, PATHTRAV, SQLINJECTION, CMDINJECTION, etc
        /// </remarks>
            [JsonProperty(PropertyName = "tags")]
        public List<string> Tags {
            get { return this.tags; }

            set { this.tags = value; }
        }

        private List<string> rules;

        /// <summary>
        /// Gets or sets Custom_Assess_Rule_Rule
        /// </summary>
        /// <remarks>
        /// The predefined rule that should be applied to the matching Java class/method
        /// </remarks>
            [JsonProperty(PropertyName = "rules")]
        public List<string> Rules {
            get { return this.rules; }

            set { this.rules = value; }
        }
    }

    /// <summary>
    /// REST form of one input source, built from an EventSourceDTO so the enum goes out as a fixed
    /// string.
    /// </summary>
    public class EventSource {

        private string name;

        /// <summary>
        /// Gets or sets Existing_Event_Name
        /// </summary>
            [JsonProperty(PropertyName = "name")]
        public string Name {
            get { return this.name; }

            set { this.name = value; }
        }

        private string type;

        /// <summary>
        /// Gets or sets Existing_Event_Sourcetype
        /// </summary>
            [JsonProperty(PropertyName = "type")]
        public string Type {
            get { return this.type; }

            set { this.type = value; }
        }

        /// <summary>
        /// The model must not be null, because its members are read without a check. Name is copied
        /// as is, and Type goes through the explicit mapping below.
        /// </summary>
        public EventSource(EventSourceDTO model) {
            this.Name = model.SourceName;
            // Uses the private ToString overload with an EventSourceType argument, not
            // object.ToString(). The mapping keeps the wire strings fixed even if enum member
            // names change later.
            this.Type = this.ToString(model.SourceType);
        }

        /// <summary>
        /// Converts an EventSourceType to its string form for the REST api.
        /// </summary>
        /// <param name="type">EventSourceType</param>
        /// <returns>a string for the supplied EventSourceType</returns>
        private string ToString(EventSourceType type) {
            // Each case returns the enum member's name spelled exactly, so a JSON reader sees the
            // same names the enum has. A new enum member that has no case here falls to the
            // default and is sent as "OTHER". To keep its own name, add a case.
            switch (type) {
            case EventSourceType.BODY:
                return "BODY";

            case EventSourceType.CANARY_DATABASE:
                return "CANARY_DATABASE";

            case EventSourceType.COOKIE:
                return "COOKIE";

            case EventSourceType.COOKIE_KEY:
                return "COOKIE_KEY";

            case EventSourceType.HEADER:
                return "HEADER";

            case EventSourceType.HEADER_KEY:
                return "HEADER_KEY";

            case EventSourceType.JMS_MESSAGE:
                return "JMS_MESSAGE";

            case EventSourceType.JWS_MESSAGE:
                return "JWS_MESSAGE";

            case EventSourceType.MATRIX_PARAMETER:
                return "MATRIX_PARAMETER";

            case EventSourceType.MULTIPART:
                return "MULTIPART";

            case EventSourceType.MULTIPART_CONTENT_DATA:
                return "MULTIPART_CONTENT_DATA";

            case EventSourceType.MULTIPART_FILE_NAME:
                return "MULTIPART_FILE_NAME";

            case EventSourceType.MULTIPART_FORM_DATA:
                return "MULTIPART_FORM_DATA";

            case EventSourceType.MULTIPART_HEADER:
                return "MULTIPART_HEADER";

            case EventSourceType.MULTIPART_HEADER_KEY:
                return "MULTIPART_HEADER_KEY";

            case EventSourceType.MULTIPART_PARAMETER:
                return "MULTIPART_PARAMETER";

            case EventSourceType.MULTIPART_PARAMETER_KEY:
                return "MULTIPART_PARAMETER_KEY";

            case EventSourceType.MULTIPART_PART_NAME:
                return "MULTIPART_PART_NAME";

            case EventSourceType.PARAMETER:
                return "PARAMETER";

            case EventSourceType.PARAMETER_KEY:
                return "PARAMETER_KEY";

            case EventSourceType.PATH_PARAMETER:
                return "PATH_PARAMETER";

            case EventSourceType.QUERYSTRING:
                return "QUERYSTRING";

            case EventSourceType.RABBITMQ_MESSAGE:
                return "RABBITMQ_MESSAGE";

            case EventSourceType.RMI_MESSAGE:
                return "RMI_MESSAGE";

            case EventSourceType.RPC_MESSAGE:
                return "RPC_MESSAGE";

            case EventSourceType.SERVER_VARIABLE:
                return "SERVER_VARIABLE";

            case EventSourceType.SESSION_ID:
                return "SESSION_ID";

            case EventSourceType.SOCKET:
                return "SOCKET";

            case EventSourceType.TAINTED_DATABASE:
                return "TAINTED_DATABASE";

            case EventSourceType.URI:
                return "URI";

            case EventSourceType.WEBSERVICE_BODY:
                return "WEBSERVICE_BODY";

            case EventSourceType.WEBSERVICE_HEADER:
                return "WEBSERVICE_HEADER";

            case EventSourceType.WEBSOCKET:
                return "WEBSOCKET";

            // OTHER shares the default branch, so unknown values and explicit OTHER come out
            // identical.
            case EventSourceType.OTHER:
            default:
                return "OTHER";
            }
        }
    }
}
