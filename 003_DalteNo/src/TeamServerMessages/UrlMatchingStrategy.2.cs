/*
 * Two-valued URL matching strategy, ALL or ONLY, marked for protobuf and DataContract.
 */
namespace DalteNo.TeamServerMessages
{
    using global::ProtoBuf;
    using System.Runtime.Serialization;

    [ProtoContract]
    [DataContract]
    public enum UrlMatchingStrategy
    {
        ALL,

        ONLY,
    }
}
