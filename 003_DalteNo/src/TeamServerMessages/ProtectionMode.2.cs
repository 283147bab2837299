namespace DalteNo.TeamServerMessages
{
    using global::ProtoBuf;
    using System.Runtime.Serialization;

    /// <summary>
    /// OFF is 0, the default. The ProtectionModeConstants strings are the configuration text for
    /// these modes.
    /// </summary>
    [ProtoContract]
    [DataContract]
    public enum ProtectionMode
    {
        /// <summary>
        /// Turn protection off for collaborative or denial of service rules.
        /// </summary>
        OFF,

        /// <summary>
        /// Attack is not blocked.
        /// </summary>
        MONITORING,

        /// <summary>
        /// Attack is blocked and will return a response.
        /// </summary>
        BLOCKING,

        /// <summary>
        /// Attack is blocked immediately, and will not return a response.
        /// </summary>
        BLOCK_AT_PERIMETER,
    }

    /// <summary>
    /// These are the lowercase values of the protect.rules.*.mode keys. They do not match the enum
    /// member names.
    /// </summary>
    public static class ProtectionModeConstants
    {
        public const string Off = "off";

        public const string Monitor = "monitor";

        public const string Block = "block";

        public const string BlockAtPerimeter = "block_at_perimeter";
    }
}
