/*
 * Describes a method signature for an event: the signature text, return type, class and method
 * names, argument type names, and constructor and void flags. It also holds an integer flags
 * value, an expression type and an operator string. The data-contract names and protobuf tags 1 to
 * 10 identify each member on the wire.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract()]
    public class EventSignatureDTM
    {
        /// <summary>
        /// ArgTypes and three strings get non-null defaults here. Signature, ExpressionType and
        /// Operator stay null until assigned.
        /// </summary>
        public EventSignatureDTM()
        {
            ArgTypes = new List<string>();
            ReturnType = "";
            ClassName = "";
            MethodName = "";
        }

        [DataMember(Name = "signature")]
        [ProtoMember(1)]
        public string Signature { get; set; }

        [DataMember(Name = "returnType")]
        [ProtoMember(2)]
        public string ReturnType { get; set; }

        [DataMember(Name = "className")]
        [ProtoMember(3)]
        public string ClassName { get; set; }

        [DataMember(Name = "methodName")]
        [ProtoMember(4)]
        public string MethodName { get; set; }

        [DataMember(Name = "argTypes")]
        [ProtoMember(5)]
        public List<string> ArgTypes { get; set; }

        [DataMember(Name = "constructor")]
        [ProtoMember(6)]
        public bool Constructor { get; set; }

        [DataMember(Name = "voidMethod")]
        [ProtoMember(7)]
        public bool VoidMethod { get; set; }

        [DataMember(Name = "flags")]
        [ProtoMember(8)]
        public int Flags { get; set; }

        [DataMember(Name = "expressionType")]
        [ProtoMember(9)]
        public EventExpressionTypeDTM ExpressionType { get; set; }

        [DataMember(Name = "operator")]
        [ProtoMember(10)]
        public string Operator { get; set; }

    }
}
