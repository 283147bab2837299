/*
 * Two kinds of potential security control, validator or sanitizer, marked for protobuf and
 * DataContract.
 */
namespace DalteNo.TeamServerMessages
{
    using global::ProtoBuf;
    using System.Runtime.Serialization;

    [ProtoContract]
    [DataContract]
    public enum PotentialSecurityControlType
    {
        VALIDATOR,

        SANITIZER
    }
}
