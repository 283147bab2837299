/*
 * Input origin kinds serialized four ways: protobuf writes the numeric value, while
 * StringEnumConverter, EnumMember and XmlEnum make JSON, DataContract and XmlSerializer write
 * text. Every member's EnumMember and XmlEnum text equals its own name, so the three text forms
 * agree. Values are implicit from declaration order, so reordering members changes only the
 * protobuf encoding.
 */
namespace DalteNo.TeamServerMessages.Finding.Event
{
    using global::ProtoBuf;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    [Serializable]
    [ProtoContract]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum InputOriginSourceType
    {
        /// <summary>
        /// UNKNOWN is value zero, so a default or never-set field of this type reads as UNKNOWN;
        /// its attributes are fully qualified but mean the same as the short forms used below.
        /// </summary>
        [ProtoEnum]
        [System.Xml.Serialization.XmlEnum("UNKNOWN"), System.Runtime.Serialization.EnumMember(Value = "UNKNOWN")]
        UNKNOWN,

        [ProtoEnum]
        [EnumMember(Value = "BODY")]
        [System.Xml.Serialization.XmlEnum("BODY")]
        BODY,

        [ProtoEnum]
        [EnumMember(Value = "COOKIE")]
        [System.Xml.Serialization.XmlEnum("COOKIE")]
        COOKIE,

        [ProtoEnum]
        [EnumMember(Value = "COOKIE_KEY")]
        [System.Xml.Serialization.XmlEnum("COOKIE_KEY")]
        COOKIE_KEY,

        [ProtoEnum]
        [EnumMember(Value = "HEADER")]
        [System.Xml.Serialization.XmlEnum("HEADER")]
        HEADER,

        [ProtoEnum]
        [EnumMember(Value = "HEADER_KEY")]
        [System.Xml.Serialization.XmlEnum("HEADER_KEY")]
        HEADER_KEY,

        [ProtoEnum]
        [EnumMember(Value = "PARAMETER")]
        [System.Xml.Serialization.XmlEnum("PARAMETER")]
        PARAMETER,

        [ProtoEnum]
        [EnumMember(Value = "QUERYSTRING")]
        [System.Xml.Serialization.XmlEnum("QUERYSTRING")]
        QUERYSTRING,

        /// <summary>
        /// PARAMETER_KEY follows QUERYSTRING rather than PARAMETER, so its numeric value is 8;
        /// inserting a member above it changes that number.
        /// </summary>
        [ProtoEnum]
        [EnumMember(Value = "PARAMETER_KEY")]
        [System.Xml.Serialization.XmlEnum("PARAMETER_KEY")]
        PARAMETER_KEY,

        [ProtoEnum]
        [EnumMember(Value = "SERVER_VARIABLE")]
        [System.Xml.Serialization.XmlEnum("SERVER_VARIABLE")]
        SERVER_VARIABLE,

        [ProtoEnum]
        [EnumMember(Value = "TAINTED_DATABASE")]
        [System.Xml.Serialization.XmlEnum("TAINTED_DATABASE")]
        TAINTED_DATABASE,

        [ProtoEnum]
        [EnumMember(Value = "URI")]
        [System.Xml.Serialization.XmlEnum("URI")]
        URI,

        [ProtoEnum]
        [EnumMember(Value = "WEBSOCKET")]
        [System.Xml.Serialization.XmlEnum("WEBSOCKET")]
        WEBSOCKET,

        [ProtoEnum]
        [EnumMember(Value = "OTHER")]
        [System.Xml.Serialization.XmlEnum("OTHER")]
        OTHER
    }
}
