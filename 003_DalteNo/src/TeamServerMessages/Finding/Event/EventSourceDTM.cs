/*
 * Records where an input came from as two strings: a source type name and a source name. The typed
 * constructor turns an InputOriginSourceType into its wire string through
 * InputOriginSourceToTeamServer. The empty constructor sets both strings to "" for serializers.
 */
using InputOriginSourceType = OWASP.ESAPI.Config.InputOriginSourceType;
using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract()]
    public class EventSourceDTM
    {
        public EventSourceDTM()
        {
            SourceType = "";
            SourceName = "";
        }

        /// <summary>
        /// A null sourceName is stored as "", so SourceName is never null after this constructor.
        /// </summary>
        public EventSourceDTM(InputOriginSourceType type, string sourceName)
        {
            this.SourceType = InputOriginSourceToTeamServer(type);
            if (sourceName != null)
            {
                this.SourceName = sourceName;
            }
            else
            {
                this.SourceName = "";
            }
        }

        [DataMember(Name = "sourceType")]
        [ProtoMember(1)]
        public string SourceType { get; set; }

        [DataMember(Name = "sourceName")]
        [ProtoMember(2)]
        public string SourceName { get; set; }

        /// <summary>
        /// Maps each listed enum member to an explicit string that is identical to the member's
        /// name. Because the strings are written out, the wire values do not depend on the enum's
        /// names. Any value not listed, such as an integer cast to the enum, yields "".
        /// </summary>
        public static string InputOriginSourceToTeamServer(InputOriginSourceType type)
        {
            switch (type)
            {
                case InputOriginSourceType.UNKNOWN:
                    return "UNKNOWN";
                case InputOriginSourceType.BODY:
                    return "BODY";
                case InputOriginSourceType.COOKIE:
                    return "COOKIE";
                case InputOriginSourceType.COOKIE_KEY:
                    return "COOKIE_KEY";
                case InputOriginSourceType.HEADER:
                    return "HEADER";
                case InputOriginSourceType.HEADER_KEY:
                    return "HEADER_KEY";
                case InputOriginSourceType.PARAMETER:
                    return "PARAMETER";
                case InputOriginSourceType.PARAMETER_KEY:
                    return "PARAMETER_KEY";
                case InputOriginSourceType.SERVER_VARIABLE:
                    return "SERVER_VARIABLE";
                case InputOriginSourceType.TAINTED_DATABASE:
                    return "TAINTED_DATABASE";
                case InputOriginSourceType.URI:
                    return "URI";
                case InputOriginSourceType.WEBSOCKET:
                    return "WEBSOCKET";
                case InputOriginSourceType.OTHER:
                    return "OTHER";
                case InputOriginSourceType.QUERYSTRING:
                    return "QUERYSTRING";
                default:
                    return "";
            }

        }
    }
}
