/*
 * Describes the member behind an event. It holds the full signature text, the return type, class
 * and method names, and the list of argument types. It also holds constructor and void-method
 * flags, an integer flags field, a nested expression type and an operator string. Each member has
 * a fixed protobuf tag and a data-contract key.
 */
using ProtoBuf;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract]
    public class EventSignatureDTM
    {
        [ProtoMember(1)]
        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        [ProtoMember(2)]
        [DataMember(Name = "returnType")]
        public string ReturnType { get; set; }

        [ProtoMember(3)]
        [DataMember(Name = "className")]
        public string ClassName { get; set; }

        [ProtoMember(4)]
        [DataMember(Name = "methodName")]
        public string MethodName { get; set; }

        [ProtoMember(5)]
        [DataMember(Name = "argTypes")]
        public List<string> ArgTypes { get; set; }

        [ProtoMember(6)]
        [DataMember(Name = "constructor")]
        public bool Constructor { get; set; }

        [ProtoMember(7)]
        [DataMember(Name = "voidMethod")]
        public bool VoidMethod { get; set; }

        [ProtoMember(8)]
        [DataMember(Name = "flags")]
        public int Flags { get; set; }

        /// <summary>
        /// ExpressionType is a nested message rather than a plain string, so its key is serialized
        /// inside its own object.
        /// </summary>
        [ProtoMember(9)]
        [DataMember(Name = "expressionType")]
        public EventExpressionTypeDTM ExpressionType { get; set; }

        [ProtoMember(10)]
        [DataMember(Name = "operator")]
        public string Operator { get; set; }

        /// <summary>
        /// Only ArgTypes and the return type, class and method names get defaults here. Signature,
        /// Operator and ExpressionType stay null, the two booleans start false and Flags starts at
        /// 0.
        /// </summary>
        public EventSignatureDTM()
        {
            this.ArgTypes = new List<string>();
            this.ReturnType = "";
            this.ClassName = "";
            this.MethodName = "";
        }
    }
}
