/*
 * Wraps a single 64-bit id as a data contract and under protobuf tag 1.
 */
using System;
using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract()]
    public class ParentObjectIdDTM
    {
        [DataMember(Name = "id")]
        [ProtoMember(1)]
        public Int64 Id { get; set; }
    }
}
