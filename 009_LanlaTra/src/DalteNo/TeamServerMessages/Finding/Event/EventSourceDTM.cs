/*
 * Names where input came from, as a source type string and a source name. The two-argument
 * constructor turns an InputOriginSourceType value into its string through
 * InputOriginSourceToTeamServer and replaces a null name with an empty string. The parameterless
 * constructor starts both strings empty.
 */
using ProtoBuf;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract]
    public class EventSourceDTM
    {
        [ProtoMember(1)]
        [DataMember(Name = "sourceType")]
        public string SourceType { get; set; }

        [ProtoMember(2)]
        [DataMember(Name = "sourceName")]
        public string SourceName { get; set; }

        public EventSourceDTM()
        {
            this.SourceType = "";
            this.SourceName = "";
        }

        /// <summary>
        /// Example: passing InputOriginSourceType.COOKIE with a null name gives SourceType "COOKIE"
        /// and SourceName "".
        /// </summary>
        public EventSourceDTM(InputOriginSourceType type, string sourceName)
        {
            this.SourceType = InputOriginSourceToTeamServer(type);
            if (sourceName == null)
                this.SourceName = "";
            else
                this.SourceName = sourceName;
        }

        /// <summary>
        /// Maps each listed enum member to a string equal to its own name, one case per member. The
        /// strings are written out rather than taken from ToString(), so renaming an enum member
        /// does not change the text that is sent.
        /// </summary>
        public static string InputOriginSourceToTeamServer(InputOriginSourceType type)
        {

            switch (type)
            {
                case InputOriginSourceType.UNKNOWN:
                    {
                        return "UNKNOWN";
                    }
                case InputOriginSourceType.BODY:
                    {
                        return "BODY";
                    }
                case InputOriginSourceType.COOKIE:
                    {
                        return "COOKIE";
                    }
                case InputOriginSourceType.COOKIE_KEY:
                    {
                        return "COOKIE_KEY";
                    }
                case InputOriginSourceType.HEADER:
                    {
                        return "HEADER";
                    }
                case InputOriginSourceType.HEADER_KEY:
                    {
                        return "HEADER_KEY";
                    }
                case InputOriginSourceType.PARAMETER:
                    {
                        return "PARAMETER";
                    }
                case InputOriginSourceType.PARAMETER_KEY:
                    {
                        return "PARAMETER_KEY";
                    }
                case InputOriginSourceType.SERVER_VARIABLE:
                    {
                        return "SERVER_VARIABLE";
                    }
                case InputOriginSourceType.TAINTED_DATABASE:
                    {
                        return "TAINTED_DATABASE";
                    }
                case InputOriginSourceType.URI:
                    {
                        return "URI";
                    }
                case InputOriginSourceType.WEBSOCKET:
                    {
                        return "WEBSOCKET";
                    }
                case InputOriginSourceType.OTHER:
                    {
                        return "OTHER";
                    }
                case InputOriginSourceType.QUERYSTRING:
                    {
                        return "QUERYSTRING";
                    }
                // Any value without a case yields an empty string instead of throwing, and
                // SourceType then becomes "". That covers a cast integer or a member added to the
                // enum later.
                default:
                    {
                        return "";
                    }
            }
        }
    }
}
