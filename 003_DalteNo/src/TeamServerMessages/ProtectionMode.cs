using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    ///<summary>ProtectionMode message definition class.</summary>
    [ProtoContract]
    [DataContract]
    public enum ProtectionMode
    {
        /// <summary>Off message definition value.</summary>
        OFF = 0,

        /// <summary>Monitor message definition value.</summary>
        MONITORING = 1,

        /// <summary>Block message definition value.</summary>
        BLOCKING = 2,

        /// <summary>Block at perimeter message definition value.</summary>
        BLOCK_AT_PERIMETER = 3
    }

    /// <summary>
    /// Text forms of the ProtectionMode values, in the same order as the enum.
    /// </summary>
    public static class ProtectionModeConstants
    {
        public const string Off = "off";
        public const string Monitor = "monitor";
        public const string Block = "block";
        /// <summary>
        /// This is the only value with an underscore, and it matches BLOCK_AT_PERIMETER.
        /// </summary>
        public const string BlockAtPerimeter = "block_at_perimeter";
    }
}
