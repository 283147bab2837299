/*
 * Describes one stack frame by signature, method, file, optional line number, type and an eval
 * string. Nothing is given a default, so every string starts null.
 */
using ProtoBuf;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract]
    public class StackDTM
    {
        [ProtoMember(1)]
        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        [ProtoMember(2)]
        [DataMember(Name = "method")]
        public string Method { get; set; }

        [ProtoMember(3)]
        [DataMember(Name = "file")]
        public string File { get; set; }

        /// <summary>
        /// LineNumber is nullable, so a frame with no line information carries null rather than 0.
        /// </summary>
        [ProtoMember(4)]
        [DataMember(Name = "lineNumber")]
        public int? LineNumber { get; set; }

        [ProtoMember(5)]
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [ProtoMember(6)]
        [DataMember(Name = "eval")]
        public string Eval { get; set; }
    }
}
