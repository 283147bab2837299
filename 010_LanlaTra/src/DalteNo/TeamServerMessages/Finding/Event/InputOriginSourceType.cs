using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    /// <summary>
    /// This is meant to align with and provide types for the user inputs
    /// that are output by our rule producing lib,
    /// pyrite.
    /// 
    /// Indices 0-4 used to align with UserInputType, though UserInputType does not include "CONFIG",
    /// nor any of the "_KEY" value, which will remain. Note - XmlEnumAttributes are mainly to
    /// ensure these match with old int indices when serializing to xml, so if we ever change this
    /// enum, we must accomodate the fact that serialization happens separately at the maven jar level.
    /// </summary>

    [Serializable]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum InputOriginSourceType
    {
        /// <summary>
        /// Each member sets the same text for DataContract and for XML, so both serializers write
        /// the name instead of the number.
        /// </summary>
        [System.Xml.Serialization.XmlEnum("UNKNOWN")]
        [System.Runtime.Serialization.EnumMember(Value = "UNKNOWN")]
        UNKNOWN = 0,

        [System.Runtime.Serialization.EnumMember(Value = "BODY")]
        [System.Xml.Serialization.XmlEnum("BODY")]
        BODY = 1,

        [System.Runtime.Serialization.EnumMember(Value = "COOKIE")]
        [System.Xml.Serialization.XmlEnum("COOKIE")]
        COOKIE = 2,

        /// <summary>
        /// The _KEY members have no match in UserInputType.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "COOKIE_KEY")]
        [System.Xml.Serialization.XmlEnum("COOKIE_KEY")]
        COOKIE_KEY = 3,

        [System.Runtime.Serialization.EnumMember(Value = "HEADER")]
        [System.Xml.Serialization.XmlEnum("HEADER")]
        HEADER = 4,

        [System.Runtime.Serialization.EnumMember(Value = "HEADER_KEY")]
        [System.Xml.Serialization.XmlEnum("HEADER_KEY")]
        HEADER_KEY = 5,

        [System.Runtime.Serialization.EnumMember(Value = "PARAMETER")]
        [System.Xml.Serialization.XmlEnum("PARAMETER")]
        PARAMETER = 6,

        [System.Runtime.Serialization.EnumMember(Value = "QUERYSTRING")]
        [System.Xml.Serialization.XmlEnum("QUERYSTRING")]
        QUERYSTRING = 7,

        [System.Runtime.Serialization.EnumMember(Value = "PARAMETER_KEY")]
        [System.Xml.Serialization.XmlEnum("PARAMETER_KEY")]
        PARAMETER_KEY = 8,

        /// <summary>
        /// Numbers are explicit; a JSON string converter writes the name, so renaming a member
        /// changes the output.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "SERVER_VARIABLE")]
        [System.Xml.Serialization.XmlEnum("SERVER_VARIABLE")]
        SERVER_VARIABLE = 9,

        /**
         * The tainted_database value created in pyrite doesn't have a parallel here. If selecting from the
         * database in a finding, we pull back that enum 10 (in index position) from the underlying TS value.
         * Nevertheless we'll create an output that has a value for it.
         */
        [System.Runtime.Serialization.EnumMember(Value = "TAINTED_DATABASE")]
        [System.Xml.Serialization.XmlEnum("TAINTED_DATABASE")]
        TAINTED_DATABASE = 10,

        /// <summary>
        /// URI follows TAINTED_DATABASE at 10, so the numbers stay unbroken.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "URI")]
        [System.Xml.Serialization.XmlEnum("URI")]
        URI = 11,

        [System.Runtime.Serialization.EnumMember(Value = "WEBSOCKET")]
        [System.Xml.Serialization.XmlEnum("WEBSOCKET")]
        WEBSOCKET = 12,

        [System.Runtime.Serialization.EnumMember(Value = "OTHER")]
        [System.Xml.Serialization.XmlEnum("OTHER")]
        OTHER = 13,

        /// <summary>
        /// New members go at the end with the next number and both serialization attributes.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "BROKER_MESSAGE")]
        [System.Xml.Serialization.XmlEnum("BROKER_MESSAGE")]
        BROKER_MESSAGE = 14,

        [System.Runtime.Serialization.EnumMember(Value = "RPC_MESSAGE")]
        [System.Xml.Serialization.XmlEnum("RPC_MESSAGE")]
        RPC_MESSAGE = 15
    }
}
