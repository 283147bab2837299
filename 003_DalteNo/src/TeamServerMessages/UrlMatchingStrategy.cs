using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Serialized by both protobuf and DataContract, so the numbers must stay fixed.
    /// </summary>
    [ProtoContract]
    [DataContract]
    public enum UrlMatchingStrategy
    {
        /// <summary>
        /// ALL is 0 so that a missing or unreadable value deserializes as ALL.
        /// </summary>
        ALL = 0, // 0 default in the case of serialization problems
        ONLY = 1
    }
}
