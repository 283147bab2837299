/*
 * Defines data-contract message types that describe a dataflow event: the signature of the member
 * involved, where the input came from, tracked objects with tagged ranges, a parent object id and
 * stack frames. Each DataMember Name sets the key a property is written under, so renaming a C#
 * property leaves the output unchanged while editing a Name string changes it. Most constructors
 * start strings and lists as empty rather than null. EventSourceDTM turns an InputOriginSourceType
 * into a fixed string, and EventTaintRangeDTM folds LdapFilterEncoded into LdapEncoded whenever
 * its tag is assigned.
 */
using DalteNo.Policy.Dataflow;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [DataContract]
    public class EventSignatureDTM
    {
        [DataMember(Name = "signature")]
        public string Signature { get; set; }
        [DataMember(Name = "returnType")]
        public string ReturnType { get; set; }
        [DataMember(Name = "className")]
        public string ClassName { get; set; }
        [DataMember(Name = "methodName")]
        public string MethodName { get; set; }
        [DataMember(Name = "argTypes")]
        public List<string> ArgTypes { get; set; }
        [DataMember(Name = "constructor")]
        public bool Constructor { get; set; }
        [DataMember(Name = "voidMethod")]
        public bool VoidMethod { get; set; }
        [DataMember(Name = "flags")]
        public int Flags { get; set; }
        [DataMember(Name = "expressionType")]
        public EventExpressionTypeDTM ExpressionType { get; set; }
        [DataMember(Name = "operator")]
        public string Operator { get; set; }

        /// <summary>
        /// Signature and Operator stay null here, while the other three strings and ArgTypes start
        /// empty, so a signature built without further setup serializes those four members as empty
        /// values rather than null.
        /// </summary>
        public EventSignatureDTM()
        {
            ReturnType = String.Empty;
            ClassName = String.Empty;
            MethodName = String.Empty;
            ArgTypes = new List<string>();
        }
    }

    [DataContract]
    public class EventSourceDTM
    {
        [DataMember(Name = "sourceType")]
        public string SourceType { get; set; }
        [DataMember(Name = "sourceName")]
        public string SourceName { get; set; }

        public EventSourceDTM()
        {
            SourceType = String.Empty;
            SourceName = String.Empty;
        }

        /// <summary>
        /// A null sourceName is stored as an empty string; the type goes through
        /// InputOriginSourceToTeamServer, so a type with no mapping yields an empty SourceType.
        /// </summary>
        public EventSourceDTM(InputOriginSourceType type, string sourceName)
        {
            SourceType = InputOriginSourceToTeamServer(type);
            SourceName = sourceName ?? String.Empty;
        }

        /// <summary>
        /// Maps each listed enum member to a literal string equal to its name, e.g. HEADER_KEY
        /// gives "HEADER_KEY"; because the strings are written out rather than taken from ToString,
        /// renaming an enum member does not change the output. Any value without a case, such as an
        /// integer cast to the enum, falls to default and returns an empty string.
        /// </summary>
        public static string InputOriginSourceToTeamServer(InputOriginSourceType type)
        {
            switch(type)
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
                case InputOriginSourceType.BROKER_MESSAGE:
                    return "BROKER_MESSAGE";
                case InputOriginSourceType.RPC_MESSAGE:
                    return "RPC_MESSAGE";
                default:
                    return String.Empty;
            }
        }
    }

    [DataContract]
    public class EventTaintRangeDTM
    {
        /// <summary>
        /// Backing field that holds the tag after normalization; it is excluded from serialization
        /// so only the Tag property is written.
        /// </summary>
        [IgnoreDataMember]
        private EventTag? _convertedTag = null;

        [DataMember(Name = "tag")]
        public EventTag? Tag
        {
            get
            {
                return _convertedTag;
            }
            set
            {
                /*
                 * There are multiple tags with the same name but different values.
                 * These tags need to be converted to something Team Server understands. 
                 * 
                 * As this Analytics event does not track the tags directly, prevent writing duplicate tags by
                 * changing those tags when a value is written to this object.
                 */

                if (value != null)
                {
                    // Example: assigning LdapFilterEncoded stores LdapEncoded, so reading Tag back
                    // returns LdapEncoded; assigning LdapEncoded stores it unchanged.
                    switch (value.GetValueOrDefault())
                    {
                        case EventTag.LdapEncoded:
                        case EventTag.LdapFilterEncoded:
                            _convertedTag = EventTag.LdapEncoded;
                            return;
                    }
                }
                // Null and every tag other than the two LDAP ones are stored exactly as given.
                _convertedTag = value;
            }
        }
        [DataMember(Name = "range")]
        public string Range { get; set; }

        public EventTaintRangeDTM()
        {
            // The default goes through the setter like any other assignment and ends up stored as
            // None.
            Tag = EventTag.None;
            Range = String.Empty;
        }
    }

    [DataContract]
    public class ObjectDTM
    {
        [DataMember(Name = "tracked")]
        public bool Tracked { get; set; }
        [DataMember(Name = "hash")]
        public int Hash { get; set; }
        [DataMember(Name = "value")]
        public string Value { get; set; }
        [DataMember(Name = "ranges")]
        public List<EventTaintRangeDTM> Ranges { get; set; }

        /// <summary>
        /// Tracked and Hash keep false and 0; Value and Ranges start empty so a new object
        /// serializes with an empty string and an empty list.
        /// </summary>
        public ObjectDTM()
        {
            Value = String.Empty;
            Ranges = new List<EventTaintRangeDTM>();
        }
    }

    [DataContract]
    public class ParentObjectIdDTM
    {
        [DataMember(Name = "id")]
        public long Id { get; set; }

        /// <summary>
        /// Id stays 0 until assigned.
        /// </summary>
        public ParentObjectIdDTM()
        {
        }
    }

    [DataContract]
    public class StackDTM
    {
        [DataMember(Name = "signature")]
        public string Signature { get; set; }
        [DataMember(Name = "method")]
        public string Method { get; set; }
        [DataMember(Name = "file")]
        public string File { get; set; }
        /// <summary>
        /// Nullable so a frame without a known line number can carry null instead of 0.
        /// </summary>
        [DataMember(Name = "lineNumber")]
        public int? LineNumber { get; set; }
        [DataMember(Name = "type")]
        public string Type { get; set; }
        [DataMember(Name = "eval")]
        public string Eval { get; set; }

        /// <summary>
        /// No defaults are set, so every string member and LineNumber remain null until assigned.
        /// </summary>
        public StackDTM()
        {
        }
    }
}
