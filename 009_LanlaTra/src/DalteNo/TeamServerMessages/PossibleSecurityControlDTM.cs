/*
 * A possible security control described by an API signature, control type and integer traits, all
 * exposed to JSON and protobuf. The private fields behind each property hold the values, and
 * ParameterIndex goes to protobuf only.
 */
using ProtoBuf;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
	[ProtoContract]
	[DataContract]
	public class PossibleSecurityControlDTM
	{
		private string signature_;
		private PotentialSecurityControlType controlType_;
		private int traits_;
		private int parameterIndex_;

		[DataMember(Name = "api")]
		[ProtoMember(1)]
		public string Signature
		{
			get { return signature_; }
			set { signature_ = value; }
		}

		[DataMember(Name = "type")]
		[ProtoMember(2)]
		public PotentialSecurityControlType ControlType
		{
			get { return controlType_; }
			set { controlType_ = value; }
		}

		[DataMember(Name = "traits")]
		[ProtoMember(3)]
		public int Traits
		{
			get { return traits_; }
			set { traits_ = value; }
		}

		[ProtoMember(4)]
		[IgnoreDataMember]
		public int ParameterIndex
		{
			get { return parameterIndex_; }
			set { parameterIndex_ = value; }
		}
	}
}
