/*
 * One stack frame: signature, method, file, line number, type and eval strings. Each is serialized
 * by data-contract name and fixed protobuf tag 1 to 6. The constructor sets nothing, so every
 * member starts null.
 */
using System;
using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract()]
    public class StackDTM
    {
        public StackDTM()
        {
        }

        [DataMember(Name = "signature")]
        [ProtoMember(1)]
        public string Signature { get; set; }

        [DataMember(Name = "method")]
        [ProtoMember(2)]
        public string Method { get; set; }

        [DataMember(Name = "file")]
        [ProtoMember(3)]
        public string File { get; set; }

        /// <summary>
        /// Nullable, so a frame can carry no line number at all, which is distinct from zero.
        /// </summary>
        [DataMember(Name = "lineNumber")]
        [ProtoMember(4)]
        public int? LineNumber { get; set; }

        [DataMember(Name = "type")]
        [ProtoMember(5)]
        public string Type { get; set; }

        [DataMember(Name = "eval")]
        [ProtoMember(6)]
        public string Eval { get; set; }
    }
}
